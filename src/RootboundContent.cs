/*
 * Clones live donor prefabs into the mod's items through Jotunn's CustomItem, gives them "$item_"
 * name tokens and adds workbench or cauldron recipes built from (Quality, Material, Amount) bills.
 * Register runs its steps once, in a fixed order, each gated by its config toggle. Prefab lookups
 * go through FindPrefab, and every Require helper throws InvalidOperationException when a needed
 * prefab, ItemDrop or material is not loaded, so registration stops at the first gap. For tiered
 * bills, AddRecipe puts only a token count in the vanilla recipe and hands each row's real amount
 * and tier to TieredRecipeCosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

/// <summary>
/// Registers every enabled module once the game's prefabs exist, plus the items
/// no module owns: the armour, the petrified tools, the Rootbound Crook, Frosted Root
/// and the forest eitr foods.
/// </summary>
internal static class RootboundContent
{
    /// <summary>
    /// Rows are keyed by item quality 1 to 4: quality 1 is the crafting cost and 2 to 4 are the
    /// upgrade costs. "A|B|C" lists alternative prefab names, resolved by FirstExisting to the
    /// first one loaded. All three armour pieces share this bill.
    /// </summary>
    private static readonly (int Quality, string Material, int Amount)[] ArmourBill =
    {
        (1, "Entrails", 12), (1, "TrophyDraugr", 1), (1, "AncientSeed", 3), (1, "FineWood", 10),
        (2, "Carapace", 8), (2, "Softtissue", 6), (2, "Eitr", 4),
        (3, "AskHide", 6), (3, "CelestialFeather", 4), (3, "CharredBone", 8),
        (4, "FrostCore|Frostcore", 3), (4, "Frostwood|FrostWood|Timberwood", 12), (4, "MooseHide|Moosehide", 4)
    };
    /// <summary>
    /// The crook's own quality-1 rows, followed by ArmourBill's rows for qualities 2 to 4.
    /// Upgrading to quality 2 therefore costs the same as for the armour: Carapace 8, Softtissue 6
    /// and Eitr 4.
    /// </summary>
    private static readonly (int Quality, string Material, int Amount)[] CrookBill =
        new[] { (1, "FineWood", 10), (1, "Root", 5), (1, "AncientSeed", 3), (1, "Resin", 10) }
            .Concat(ArmourBill.Where(row => row.Quality > 1)).ToArray();
    /// <summary>
    /// Crafting consumes a finished RootboundCrook, so its prefab must already exist when this bill
    /// is resolved.
    /// </summary>
    private static readonly (int Quality, string Material, int Amount)[] FrostedBill =
    {
        (1, "RootboundCrook", 1), (1, "FrostCore|Frostcore", 3), (1, "Frostwood|FrostWood|Timberwood", 12),
        (2, "FrostCore|Frostcore", 1), (2, "Frostwood|FrostWood|Timberwood", 4),
        (3, "FrostCore|Frostcore", 2), (3, "Frostwood|FrostWood|Timberwood", 6),
        (4, "FrostCore|Frostcore", 3), (4, "Frostwood|FrostWood|Timberwood", 8), (4, "MooseHide|Moosehide", 4)
    };
    /// <summary>
    /// The Petrified Root Pick and Axe share this bill.
    /// </summary>
    private static readonly (int Quality, string Material, int Amount)[] ToolBill =
    {
        (1, "FineWood", 10), (1, "Root", 6), (1, "Resin", 8), (1, "GreydwarfEye", 4),
        (2, "Root", 4), (2, "Carapace", 4), (3, "Root", 6), (3, "CharredBone", 4),
        (4, "Root", 8), (4, "FrostCore|Frostcore", 1)
    };
    /// <summary>
    /// Each entry gives the new prefab name, the live prefab it is cloned from and the token for
    /// its name and description.
    /// </summary>
    private static readonly (string Prefab, string Donor, string Token)[] Armour =
    {
        ("RootboundMask", "HelmetRoot", "rootbound_mask"),
        ("RootboundHarness", "ArmorRootChest", "rootbound_harness"),
        ("RootboundLeggings", "ArmorRootLegs", "rootbound_leggings")
    };
    /// <summary>
    /// Health, Stamina and Eitr are copied into the item's food values. Each bill has only
    /// quality-1 rows and is used untiered, so its amounts are charged exactly as written.
    /// </summary>
    private static readonly (string Prefab, string Donor, string Token, float Health, float Stamina, float Eitr,
        (int Quality, string Material, int Amount)[] Bill)[] Foods =
    {
        ("RootboundMossbread", "Bread", "rootbound_mossbread", 20f, 20f, 30f,
            new[] { (1, "Mushroom", 4), (1, "MushroomYellow", 2), (1, "Sap", 2) }),
        ("RootboundBilberryMash", "QueensJam", "rootbound_bilberry_mash", 14f, 30f, 25f,
            new[] { (1, "Blueberries", 8), (1, "MushroomYellow", 1), (1, "Sap", 1) }),
        // Eitr and stamina only: RootboundZeroHealthShortcakePatch lets a zero-health food be eaten.
        ("RootboundShortcake", "Bread", "rootbound_shortcake", 0f, 25f, 55f,
            new[] { (1, "Raspberry", 6), (1, "Blueberries", 6), (1, "Sap", 3) })
    };

    /// <summary>
    /// Set before any step runs, so it stays set even when a step throws, and a later call returns
    /// at once.
    /// </summary>
    private static bool _registered;

    internal static GameObject FindPrefab(string name)
    {
        // A null or empty name yields null without querying any registry.
        if (string.IsNullOrEmpty(name))
            return null;
        // Searches the network scene first, then ObjectDB's items, then Jotunn's PrefabManager,
        // which also finds prefabs the mod cloned itself.
        GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        if (!found && ObjectDB.instance)
            found = ObjectDB.instance.GetItemPrefab(name);
        if (!found && PrefabManager.Instance != null)
            found = PrefabManager.Instance.GetPrefab(name);
        // Turns a destroyed Unity object, which only compares equal to null, into a real null, so
        // callers using ?? or FirstOrDefault see it as missing.
        return found ? found : null;
    }

    internal static void Register()
    {
        if (_registered)
            return;
        _registered = true;
        void Step(ConfigEntry<bool> setting, Action register)
        {
            // A null toggle means the step always runs.
            if (setting == null || setting.Value)
                register();
        }

        Step(RootboundWitchPlugin.EnableArmour, RegisterArmour);
        Step(RootboundWitchPlugin.EnableArmour, CrookboundRootStaff.RegisterArmourRetaliation);
        Step(RootboundWitchPlugin.EnablePetrifiedTools, RegisterPetrifiedTools);
        // Must come before RegisterFrostedRoot, because the first row of FrostedBill looks up the
        // RootboundCrook prefab. Both steps share the EnableStaff toggle.
        Step(RootboundWitchPlugin.EnableStaff, RegisterRootboundCrook);
        Step(RootboundWitchPlugin.EnableStaff, RegisterFrostedRoot);
        Step(RootboundWitchPlugin.EnableMushroomStaff, RootboundMushroomStaff.Register);
        Step(RootboundWitchPlugin.EnableStaff, CrookboundRootStaff.Register);
        Step(RootboundWitchPlugin.EnableStaff, TearboundTrollstav.Register);
        Step(RootboundWitchPlugin.EnableFoods, RegisterFoods);
        Step(RootboundWitchPlugin.EnableFoods, RootboundCommunionMead.Register);
        Step(RootboundWitchPlugin.EnableKvasturScroll, RootboundKvasturScroll.Register);
        Step(RootboundWitchPlugin.EnableGaldrCharter, RootboundGaldrCharter.Register);
        Step(RootboundWitchPlugin.EnableCharm, RootboundCharm.Register);
        Step(RootboundWitchPlugin.EnableRootboundWisp, RootboundWisp.Register);
        Step(RootboundWitchPlugin.EnableModerCompanion, RootboundModerCompanion.Register);
        Step(RootboundWitchPlugin.EnableGreydwarfWarbandScroll, RootboundGreydwarfWarbandScroll.Register);
        Step(RootboundWitchPlugin.EnableGjallAerostat, RootboundGjallAerostat.Register);
        Step(RootboundWitchPlugin.EnableDraconicCrook, DraconicCrook.Register);
        Step(RootboundWitchPlugin.EnableRootboundFang, RootboundFang.Register);
        Step(RootboundWitchPlugin.EnableMorgenCompanion, RootboundMorgenCompanion.Register);
        Step(RootboundWitchPlugin.EnableSpiritCallerQol, SpiritCallerExtensions.RegisterVanillaQol);
        Step(RootboundWitchPlugin.EnableSoulCaller, SpiritCallerExtensions.RegisterSoulCaller);
        Step(RootboundWitchPlugin.EnableNorthernVengeanceShield, SpiritCallerExtensions.RegisterNorthernVengeanceShield);
        Step(RootboundWitchPlugin.EnableOvergrowthCape, RootboundOvergrowthCape.Register);
        // Looked up only after the item steps above, so that their prefabs can be found. If none
        // of them was registered, this is null and is passed on anyway.
        Sprite icon = StatusIcon();
        Step(null, () => RootboundNetworkState.Register(icon));
        Step(null, () => RootboundAura.Register(icon));
        Step(null, () => StaffFireballVisualGuard.RestorePrefab("content registration"));
        RootboundWitchPlugin.Log.LogInfo(RootboundWitchPlugin.PluginName + " content registered.");
    }

    /// <summary>
    /// Has no once-only guard of its own. Its toggles are read directly, so they must not be null
    /// here.
    /// </summary>
    internal static void RegisterDeferredItemContent()
    {
        if (RootboundWitchPlugin.EnableGaldrCharter.Value || RootboundWitchPlugin.EnableAnimalKillPenalty.Value)
            RootboundMeatReclamation.Register();
    }

    private static void RegisterArmour()
    {
        foreach (var (prefab, donor, token) in Armour)
        {
            Require(donor);
            // Clones the donor prefab under the new name.
            var item = new CustomItem(prefab, donor);
            var shared = Describe(item, token);
            // Four quality tiers, matching the quality 1 to 4 rows of ArmourBill.
            shared.m_maxQuality = 4;
            // The Rootbound full set replaces the donor's set bonus.
            shared.m_setName = string.Empty;
            // Clears the name, size and effect of the set, so wearing the pieces applies no set
            // status effect from the donor.
            shared.m_setSize = 0;
            shared.m_setStatusEffect = null;
            ItemManager.Instance.AddItem(item);
            AddRecipe(item.ItemDrop, "piece_workbench", ArmourBill, true);
        }
        RootboundWitchPlugin.Log.LogInfo(
            "Rootbound Mask, Harness and Leggings registered at the workbench with four-tier upgrade bills.");
    }

    private static void RegisterPetrifiedTools()
    {
        RegisterTool("PetrifiedRootPick", "PickaxeAntler", "petrified_root_pick", PetrifiedToolVisuals.ApplyPick);
        RegisterTool("PetrifiedRootAxe", "AxeFlint", "petrified_root_axe", PetrifiedToolVisuals.ApplyAxe);
        RootboundWitchPlugin.Log.LogInfo("Petrified Root Pick and Axe registered without metal at harvesting tier "
            + Mathf.Max(0, RootboundWitchPlugin.PetrifiedToolTier.Value) + ".");
    }

    private static void RegisterTool(string prefab, string donor, string token, Action<GameObject> treatment)
    {
        Require(donor);
        var item = new CustomItem(prefab, donor);
        var shared = Describe(item, token);
        shared.m_maxQuality = 4;
        // Negative configured tiers are clamped, so -1 gives tier 0.
        shared.m_toolTier = Mathf.Max(0, RootboundWitchPlugin.PetrifiedToolTier.Value);
        // The visual treatment is applied to the clone before it is handed to Jotunn.
        treatment(item.ItemPrefab);
        ItemManager.Instance.AddItem(item);
        AddRecipe(item.ItemDrop, "piece_workbench", ToolBill, true);
    }

    private static void RegisterRootboundCrook()
    {
        var body = StaffBody();
        var roots = RequireItem("StaffGreenRoots").m_itemData.m_shared;
        var cast = body.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        // Both attacks are used below, one as the base of the primary and the other as the source
        // of projectile and eitr values.
        if (cast == null || roots.m_attack == null)
            throw new InvalidOperationException(
                "Rootbound Crook requires live player-cast and StaffGreenRoots attack architectures.");
        // Taken before the clone is made and edited. Restore on 240 writes back any donor visual
        // that changed in the meantime.
        var sourceVisual = ReclaimedStaffVisual.CaptureSource(body);
        var item = ReclaimedStaff(body, "RootboundCrook", "rootbound_crook", roots);
        var shared = item.ItemDrop.m_itemData.m_shared;
        // The player cast fires three root projectiles in the draugr-rot palette.
        var primary = cast.Clone();
        primary.m_attackProjectile = roots.m_attack.m_attackProjectile
            ? roots.m_attack.m_attackProjectile : Require("gdking_root_projectile");
        primary.m_projectiles = 3;
        primary.m_projectileBursts = 1;
        // Three projectiles in one burst, with resources charged once per attack. The eitr cost
        // comes from StaffGreenRoots, and the cast costs no health.
        primary.m_perBurstResourceUsage = false;
        primary.m_attackEitr = roots.m_attack.m_attackEitr;
        primary.m_attackEitrAdd = roots.m_attack.m_attackEitrAdd;
        primary.m_attackHealth = 0f;
        primary.m_attackHealthPercentage = 0f;
        primary.m_damageMultiplier = 1f;
        DraugrRotVisuals.ApplyToAttack(primary);
        shared.m_attack = primary;
        shared.m_secondaryAttack = CrookboundRootStaff.BuildMergedSecondary(roots);
        shared.m_hitEffect = roots.m_hitEffect;
        // Receives the live StaffGreenRoots prefab, not the clone.
        RootboundCrookSecondary.Register(Require("StaffGreenRoots"));
        ReclaimedStaffVisual.Apply(item.ItemPrefab);
        RootboundStaffIcons.Apply(shared, RootboundStaffIcon.RootboundCrook);
        sourceVisual.Restore("Rootbound Crook");
        ItemManager.Instance.AddItem(item);
        AddRecipe(item.ItemDrop, "piece_workbench", CrookBill, true);
        RootboundWitchPlugin.Log.LogInfo("Rootbound Crook registered from an isolated " + body.name +
            " body: three draugr-rot root projectiles on primary, the Elder vine volley on secondary.");
    }

    private static void RegisterFrostedRoot()
    {
        var body = StaffBody();
        var frost = RequireItem("StaffIceShards").m_itemData.m_shared;
        var sourceVisual = ReclaimedStaffVisual.CaptureSource(body);
        var item = ReclaimedStaff(body, "FrostedRoot", "frosted_root", frost);
        var shared = item.ItemDrop.m_itemData.m_shared;
        // Both attacks are derived from the ice staff's primary attack.
        shared.m_attack = FrostedRootAttacks.BuildPrimary(frost.m_attack);
        shared.m_secondaryAttack = FrostedRootAttacks.BuildSecondary(frost.m_attack);
        FrostedStaffVisual.Apply(item.ItemPrefab);
        RootboundStaffIcons.Apply(shared, RootboundStaffIcon.FrostedRoot);
        sourceVisual.Restore("Frosted Root");
        ItemManager.Instance.AddItem(item);
        AddRecipe(item.ItemDrop, "piece_workbench", FrostedBill, true);
        RootboundWitchPlugin.Log.LogInfo("Frosted Root registered: Moder sky shards on primary, "
            + "eight Frost Troll timbers on secondary.");
    }

    private static void RegisterFoods()
    {
        foreach (var food in Foods)
        {
            Require(food.Donor);
            var item = new CustomItem(food.Prefab, food.Donor);
            var shared = Describe(item, food.Token);
            shared.m_food = food.Health;
            shared.m_foodStamina = food.Stamina;
            shared.m_foodEitr = food.Eitr;
            ItemManager.Instance.AddItem(item);
            // Untiered, so for example Mossbread costs 4 Mushroom, 2 MushroomYellow and 2 Sap.
            AddRecipe(item.ItemDrop, "piece_cauldron", food.Bill, false);
        }
        RootboundWitchPlugin.Log.LogInfo("Mossbread, Bilberry Mash and Rootbound Shortcake registered at the cauldron.");
    }

    // An isolated staff body named as the mod's item, carrying the donor staff's skill and hit.
    private static CustomItem ReclaimedStaff(GameObject body, string prefab, string token, ItemDrop.ItemData.SharedData donor)
    {
        // Wraps an isolated clone of the body whose materials are its own, so the recolouring
        // applied later leaves the donor's materials alone.
        var item = new CustomItem(ReclaimedStaffVisual.CreateIsolatedItemPrefab(body, prefab), true);
        var shared = Describe(item, token);
        shared.m_maxQuality = 4;
        // Copies the combat values from the donor staff's shared data into the clone's shared
        // data.
        shared.m_skillType = donor.m_skillType;
        shared.m_damages = donor.m_damages;
        shared.m_damagesPerLevel = donor.m_damagesPerLevel;
        shared.m_attackForce = donor.m_attackForce;
        shared.m_attackStatusEffect = donor.m_attackStatusEffect;
        shared.m_attackStatusEffectChance = donor.m_attackStatusEffectChance;
        return item;
    }

    // The item's name and description tokens, "$item_<token>" and "$item_<token>_desc".
    private static ItemDrop.ItemData.SharedData Describe(CustomItem item, string token)
    {
        // Edits the shared data of the item's prefab in place and returns it, so callers can keep
        // setting values on the same object.
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = "$item_" + token;
        shared.m_description = "$item_" + token + "_desc";
        return shared;
    }

    private static GameObject StaffBody()
    {
        // Splits the configured list on ',', ';' or '|' and trims each name, so "A; B" gives A and
        // B. A blank entry trims to "", which FindPrefab turns into null, and it is skipped.
        var candidates = RootboundWitchPlugin.StaffVisualCandidates.Value
            .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).ToArray();
        // The first name that resolves to a prefab carrying an ItemDrop wins. If none does, the
        // exception lists every candidate.
        return candidates.Select(FindPrefab).FirstOrDefault(prefab => prefab && prefab.GetComponent<ItemDrop>() != null)
               ?? throw new InvalidOperationException("No staff visual prefab is loaded: " + string.Join(",", candidates));
    }

    private static Sprite StatusIcon()
    {
        // Returns the first icon of the first of these three prefabs that has one, or null when
        // none does.
        foreach (var name in new[] { "RootboundMask", "RootboundCrook", "RootboundOvergrowth" })
        {
            var prefab = FindPrefab(name);
            var icons = prefab && prefab.GetComponent<ItemDrop>() is { } drop ? drop.m_itemData.m_shared.m_icons : null;
            if (icons != null && icons.Length > 0 && icons[0])
                return icons[0];
        }
        return null;
    }

    private static void AddRecipe(ItemDrop result, string station, IEnumerable<(int Quality, string Material, int Amount)> bill, bool tiered)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        // The recipe is named after the result prefab, makes one item, and is crafted and repaired
        // at the same station from level 1.
        recipe.name = "Recipe_" + result.gameObject.name;
        recipe.m_item = result;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = Require(station).GetComponent<CraftingStation>();
        recipe.m_repairStation = recipe.m_craftingStation;
        recipe.m_minStationLevel = 1;
        var rows = new List<Piece.Requirement>();
        foreach (var (quality, material, amount) in bill)
        {
            // Untiered rows charge their amount. Tiered rows put 1 in the recipe for quality-1
            // rows and 0 for the others, and register the real quality and amount. For ArmourBill,
            // Entrails gets 1 and registers (1, 12), while Carapace gets 0 and registers (2, 8).
            // With m_amountPerLevel at 0, vanilla level scaling adds nothing.
            var requirement = new Piece.Requirement
            {
                m_resItem = RequireItem(FirstExisting(material)),
                m_amount = !tiered ? amount : quality == 1 ? 1 : 0,
                m_amountPerLevel = 0,
                m_recover = true,
                m_upgraderResource = false
            };
            rows.Add(requirement);
            if (tiered)
                TieredRecipeCosts.Register(requirement, quality, amount);
        }
        recipe.m_resources = rows.ToArray();
        // The requirements already point at live ItemDrops, so Jotunn is told not to resolve
        // references. A rejected recipe throws.
        if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, fixReference: false, fixRequirementReferences: false)))
            throw new InvalidOperationException("Jotunn rejected " + recipe.name);
    }

    /// <summary>
    /// "FrostCore|Frostcore" tries FrostCore and then Frostcore. The bool cast applies Unity's
    /// existence test. If no name matches, the exception names the whole string.
    /// </summary>
    private static string FirstExisting(string candidates) =>
        candidates.Split('|').FirstOrDefault(candidate => (bool)FindPrefab(candidate))
        ?? throw new InvalidOperationException("Rootbound recipe material is missing: " + candidates);

    private static ItemDrop RequireItem(string name)
    {
        // A prefab that exists but has no ItemDrop throws here, not with a null reference later.
        var item = Require(name).GetComponent<ItemDrop>();
        if (item == null)
            throw new InvalidOperationException("Rootbound content item has no ItemDrop: " + name);
        return item;
    }

    private static GameObject Require(string name)
    {
        var prefab = FindPrefab(name);
        if (!prefab)
            throw new InvalidOperationException("Rootbound content requires live prefab: " + name);
        return prefab;
    }
}
