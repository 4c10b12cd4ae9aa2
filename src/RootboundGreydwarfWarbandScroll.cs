/*
 * Adds a one-per-stack crafted scroll: its primary cast sends ten greydwarfs through a
 * meteor-style delivery built by TearboundTrollstav, and its secondary attack removes nearby
 * greydwarfs. Register must run once the base prefabs can be found. It clones the live Greydwarf
 * into a delivered variant that carries RootboundWarbandGreydwarf, builds the delivery and the
 * attack from that clone, and adds a charter-only recipe. At cast time IsOurAttack matches the
 * scroll's prefab, and HandleAttack splits primary from secondary for the local player. The file
 * also holds the level-three upkeep component, a Damage prefix that shields newly arrived summons,
 * and an OnDeath prefix that lowers Running and Jumping after meat-yielding kills.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BELROLIA.RootboundWitch;

internal static class RootboundGreydwarfWarbandScroll
{
    /// <summary>
    /// Reflection accessors read the attacking character and the weapon from Attack's private
    /// fields, for IsOurAttack and HandleAttack.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    private const int CreaturesPerCast = 10;
    private const int RecallLimit = 10;
    private const float RecallRadius = 50f;
    private const string GreydwarfPrefab = "Greydwarf";
    private const string DeliveredGreydwarfPrefab = "RootboundWarbandGreydwarf";
    /// <summary>
    /// Register sets these, and they then hold for the rest of the process: _greydwarf is the clone
    /// source, _deliveredGreydwarf the spawned variant, and _delivery the object built around it.
    /// </summary>
    private static GameObject _greydwarf, _deliveredGreydwarf, _delivery;

    internal static void Register()
    {
        // StaffSkeleton is the preferred item template, with StaffFireball as the fallback. The
        // next check throws if the template is missing or if Greydwarf lacks Character or
        // ZNetView, so registration stops instead of going on.
        string source = RootboundContent.FindPrefab("StaffSkeleton") ? "StaffSkeleton" : "StaffFireball";
        GameObject sourcePrefab = RootboundContent.FindPrefab(source);
        _greydwarf = RootboundContent.FindPrefab(GreydwarfPrefab);
        if (!sourcePrefab || !_greydwarf || !_greydwarf.GetComponent<Character>() || !_greydwarf.GetComponent<ZNetView>())
            throw new InvalidOperationException("Greydwarf Muster Scroll requires a summon-item source and the live Greydwarf network prefab.");

        _deliveredGreydwarf = RegisterDeliveredGreydwarf();
        _delivery = TearboundTrollstav.BuildNativeDelivery(_deliveredGreydwarf, "GreydwarfMuster", 0);
        CustomItem scroll = new("RootboundGreydwarfWarbandScroll", source);
        ItemDrop.ItemData.SharedData shared = scroll.ItemDrop.m_itemData.m_shared;
        // The configured eitr cost is clamped at zero, so a negative setting gives a free cast,
        // never a refund. CreaturesPerCast and 8 go straight to the builder.
        Attack attack = TearboundTrollstav.BuildNativeDeliveryAttack(
            _delivery, Mathf.Max(0f, RootboundWitchPlugin.GreydwarfWarbandSummonEitr.Value), CreaturesPerCast, 8f);
        shared.m_name = "$item_rootbound_greydwarf_warband_scroll";
        shared.m_description = "$item_rootbound_greydwarf_warband_scroll_desc";
        shared.m_maxQuality = 1;
        shared.m_maxStackSize = 1;
        shared.m_weight = 0.4f;
        shared.m_attack = attack;
        shared.m_secondaryAttack = RootboundSummonRecall.BuildAxeStrikeAttack();
        // Damage, per-level damage and force are cleared, so the scroll's own swing neither hurts
        // nor pushes.
        shared.m_damages = default;
        shared.m_damagesPerLevel = default;
        shared.m_attackForce = 0f;
        ScrollVisual.Apply(scroll.ItemPrefab, scroll.ItemDrop);
        ItemManager.Instance.AddItem(scroll);
        // Recipe registration comes after AddItem and throws if any ingredient prefab is missing.
        RegisterCharterRecipe(scroll.ItemDrop);
        RootboundWitchPlugin.Log.LogInfo("Greydwarf Muster Scroll registered: ten stacking level-three Greydwarfs arrive through audited native Trollstav meteors per primary cast; secondary returns at most ten regular Greydwarfs inside fifty metres.");
    }

    internal static bool IsOurAttack(Attack attack) => attack is not null && RootboundState.HasPrefab(AttackWeapon(attack), "RootboundGreydwarfWarbandScroll");
    /// <summary>
    /// Returns true only for a primary cast by a player with local attack authority. A secondary
    /// cast runs Recall and returns false, and a caller without authority also gets false.
    /// </summary>
    internal static bool HandleAttack(Attack attack)
    {
        Player player = AttackCharacter(attack) as Player;
        if (!RootboundSummonRecall.HasLocalAttackAuthority(player)) return false;
        if (RootboundSummonRecall.IsSecondary(player)) { Recall(player); return false; }
        RootboundState.Show("$msg_rootbound_greydwarf_warband_summoned");
        RootboundWitchPlugin.Log.LogInfo("Greydwarf Muster Scroll released ten rewritten Trollstav meteor deliveries; existing warbands were retained.");
        return true;
    }
    /// <summary>
    /// The result of HandleAttack is discarded, so callers of Use cannot tell a primary cast from a
    /// secondary one.
    /// </summary>
    internal static void Use(Attack attack) => HandleAttack(attack);

    private static GameObject RegisterDeliveredGreydwarf()
    {
        // The clone is taken from the live Greydwarf and registered with Jotunn. The added
        // component is what Recall and the Damage prefix look for.
        GameObject delivered = PrefabManager.Instance.CreateClonedPrefab(DeliveredGreydwarfPrefab, _greydwarf);
        delivered.AddComponent<RootboundWarbandGreydwarf>();
        PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(delivered, true));
        return delivered;
    }

    private static void Recall(Player player)
    {
        // Keeps living greydwarfs within 50 m, sorts them nearest first and takes at most ten. For
        // example, fourteen in range leaves the ten closest to be removed and the four farthest
        // untouched.
        var returned = Character.GetAllCharacters().Where(character => IsRegularGreydwarf(character) && !character.IsDead()
            && Vector3.Distance(player.transform.position, character.transform.position) <= RecallRadius)
            .OrderBy(character => Vector3.Distance(player.transform.position, character.transform.position)).Take(RecallLimit).ToList();
        foreach (Character character in returned) RootboundSummonRecall.Kill(character, character.GetComponent<ZNetView>());
        if (returned.Count > 0) RootboundState.Show("$msg_rootbound_greydwarf_warband_recalled");
        // Logs even when nothing was returned, for example 0/10 within 50 m.
        RootboundWitchPlugin.Log.LogInfo($"Greydwarf Muster Scroll returned {returned.Count}/{RecallLimit} regular Greydwarfs within {RecallRadius:0.#} m.");
    }

    private static bool IsRegularGreydwarf(Character character)
    {
        if (!character) return false;
        // Matches the plain Greydwarf prefab by name, ignoring case, or any character carrying
        // RootboundWarbandGreydwarf. Both wild and summoned greydwarfs therefore count for Recall.
        return string.Equals(Utils.GetPrefabName(character.gameObject), GreydwarfPrefab, StringComparison.OrdinalIgnoreCase)
            || character.GetComponent<RootboundWarbandGreydwarf>() is not null;
    }

    private static void RegisterCharterRecipe(ItemDrop result)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_RootboundGreydwarfWarbandScroll";
        recipe.m_item = result;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_resources = new[] { Requirement("AncientSeed", 10), Requirement("GreydwarfEye", 20), Requirement("Resin", 20), Requirement("Root", 5) };
        RootboundGaldrCharter.RegisterCharterOnlyRecipe(recipe);
    }

    private static Piece.Requirement Requirement(string prefabName, int amount)
    {
        GameObject prefab = RootboundContent.FindPrefab(prefabName);
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        // A missing prefab, or one without ItemDrop, throws with the ingredient's name instead of
        // adding an empty requirement.
        return item ? new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true } : throw new InvalidOperationException("Greydwarf Muster Scroll recipe ingredient is missing: " + prefabName);
    }
}

/// <summary>
/// Attached to each delivered greydwarf. It keeps the greydwarf at level three while its view owns
/// the ZDO, and it treats the first five seconds after Awake as arrival protection.
/// </summary>
internal sealed class RootboundWarbandGreydwarf : MonoBehaviour
{
    private const float ArrivalProtectionSeconds = 5f;
    private Character _character;
    private ZNetView _view;
    private float _nextAttempt;
    private float _arrivalProtectedUntil;
    internal bool IsArrivalProtected => Time.time < _arrivalProtectedUntil;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        _arrivalProtectedUntil = Time.time + ArrivalProtectionSeconds;
    }

    private void Update()
    {
        // Checks run at most every half second. The component disables itself once the level is
        // three and protection has ended. For example, Awake at t=100 ends protection at 105, so
        // the first check after 105 that sees level 3 stops further updates.
        if (!_character || _character.IsDead() || Time.time < _nextAttempt) return;
        _nextAttempt = Time.time + .5f;
        // Only the ZDO owner writes the level; other clients leave it alone.
        if (_view && _view.GetZDO() is not null && _view.IsOwner() && _character.GetLevel() != 3) _character.SetLevel(3);
        if (_character.GetLevel() == 3 && !IsArrivalProtected) enabled = false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class RootboundWarbandArrivalShieldPatch
{
    /// <summary>
    /// Returning false makes Harmony skip Character.Damage entirely. Damage is blocked while a
    /// warband greydwarf is arrival-protected. It is also blocked while a TearboundTrollOwnership
    /// target is protected, unless TearboundTrollstav authorizes it as an execution target. All
    /// other damage passes through.
    /// </summary>
    private static bool Prefix(Character __instance)
    {
        RootboundWarbandGreydwarf warbandGreydwarf = __instance ? __instance.GetComponent<RootboundWarbandGreydwarf>() : null;
        TearboundTrollOwnership delivery = __instance ? __instance.GetComponent<TearboundTrollOwnership>() : null;
        return (!warbandGreydwarf || !warbandGreydwarf.IsArrivalProtected) && (!delivery || !delivery.IsArrivalProtected || TearboundTrollstav.IsAuthorizedExecutionTarget(__instance));
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class RootboundKinshipPenalty
{
    private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    private static void Prefix(Character __instance)
    {
        // Exits unless the penalty setting is on and RootboundMeatReclamation says the dead
        // creature yields meat.
        if (!RootboundWitchPlugin.EnableAnimalKillPenalty.Value || !__instance || !RootboundMeatReclamation.CreatureYieldsMeat(__instance)) return;
        HitData lastHit = LastHit(__instance);
        // Only kills by the local player count, and only while RootboundState reports the full set
        // is worn.
        if (lastHit?.GetAttacker() is not Player killer || killer != Player.m_localPlayer || !RootboundState.IsFullSet(killer)) return;
        float penalty = Mathf.Max(0f, RootboundWitchPlugin.AnimalKillSkillPenalty.Value);
        // Running and Jumping each lose the clamped penalty, floored at zero, and their
        // accumulated progress is reset. For example, a penalty of 2 takes Run 15.4 to 13.4 and
        // Jump 1.5 to 0.
        foreach (var skill in killer.GetSkills().GetSkillList().Where(skill => skill?.m_info is not null && (skill.m_info.m_skill == Skills.SkillType.Run || skill.m_info.m_skill == Skills.SkillType.Jump)))
        { skill.m_level = Mathf.Max(0f, skill.m_level - penalty); skill.m_accumulator = 0f; }
        RootboundWitchPlugin.Log.LogInfo($"Forest kinship penalty: {__instance.m_name} cost the wearer {penalty:0.##} Running and Jumping levels.");
    }
}
