// Issues 3 and 4: the items RootboundContent registers, their recipes and costs per quality as the game computes them.
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class ContentTests
{
    private const string ArmourBill = "Entrails:12 TrophyDraugr:1 AncientSeed:3 FineWood:10/Carapace:8 Softtissue:6 Eitr:4/AskHide:6 CelestialFeather:4 CharredBone:8/FrostCore:3 Frostwood:12 MooseHide:4";
    private const string ToolBill = "FineWood:10 Root:6 Resin:8 GreydwarfEye:4/Root:4 Carapace:4/Root:6 CharredBone:4/Root:8 FrostCore:1";

    // Quality bills separated by '/', each "material:amount ..." as Piece.Requirement.GetAmount answers at that quality.
    [Theory]
    [InlineData("RootboundMask", "piece_workbench", ArmourBill)]
    [InlineData("RootboundHarness", "piece_workbench", ArmourBill)]
    [InlineData("RootboundLeggings", "piece_workbench", ArmourBill)]
    [InlineData("PetrifiedRootPick", "piece_workbench", ToolBill)]
    [InlineData("PetrifiedRootAxe", "piece_workbench", ToolBill)]
    [InlineData("RootboundCrook", "piece_workbench", "FineWood:10 Root:5 AncientSeed:3 Resin:10/Carapace:8 Softtissue:6 Eitr:4/AskHide:6 CelestialFeather:4 CharredBone:8/FrostCore:3 Frostwood:12 MooseHide:4")]
    [InlineData("FrostedRoot", "piece_workbench", "RootboundCrook:1 FrostCore:3 Frostwood:12/FrostCore:1 Frostwood:4/FrostCore:2 Frostwood:6/FrostCore:3 Frostwood:8 MooseHide:4")]
    [InlineData("RootboundMossbread", "piece_cauldron", "Mushroom:4 MushroomYellow:2 Sap:2")]
    [InlineData("RootboundBilberryMash", "piece_cauldron", "Blueberries:8 MushroomYellow:1 Sap:1")]
    [InlineData("RootboundShortcake", "piece_cauldron", "Raspberry:6 Blueberries:6 Sap:3")]
    public void EachItemIsInObjectDbWithItsRecipeAndCostPerQuality(string prefab, string station, string bills)
    {
        // The item data comes from its prefab's ItemDrop and the recipe through
        // ObjectDB.GetRecipe, so an item registered without a recipe fails at the next line.
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
        var recipe = ObjectDB.instance.GetRecipe(item);
        Assert.Equal(station, recipe.m_craftingStation.name);
        var perQuality = bills.Split('/');
        // The count of '/'-separated bills must equal the item's max quality, so each food with
        // one bill must have a max quality of 1.
        Assert.Equal(perQuality.Length, item.m_shared.m_maxQuality);
        for (int quality = 1; quality <= perQuality.Length; quality++)
        {
            // Materials with a zero amount at this quality are dropped, and the rest are joined in
            // recipe order. At quality 2 of an armour piece, only Carapace, Softtissue and Eitr
            // remain, and the order is checked as well.
            var cost = string.Join(" ", recipe.m_resources.Where(r => r.GetAmount(quality) > 0).Select(r => r.m_resItem.name + ":" + r.GetAmount(quality)));
            Assert.Equal(perQuality[quality - 1], cost);
        }
        // Every row also checks one localized message, so the mod's strings must be loaded along
        // with its items.
        Assert.Equal("The roots refuse worked metal.", Localization.instance.Localize("$msg_rootbound_reject_metal"));
    }

    // The petrified axe's harvest tier (PetrifiedToolTier) fells a Mistlands tree its flint donor cannot scratch.
    [Theory]
    [InlineData("PetrifiedRootAxe", true)]
    [InlineData("AxeFlint", false)]
    public void PetrifiedAxeChopsWhatItsTierClears(string axe, bool chops)
    {
        Play.Reset();
        Play.Wear(axe);
        // The sapling stands 1.2 m ahead, within the swing. A chop counts once its health falls
        // below 100, so the test relies on YggaShoot1 starting at 100 or more.
        var tree = Play.Spawn<TreeBase>("YggaShoot1", new Vector3(0f, 0f, 1.2f));
        Play.Press("Attack");
        Assert.Equal(chops, tree.m_health < 100f);
        // Trees are not Characters, so Reset would not remove this one; it is destroyed here
        // instead.
        UnityEngine.Object.Destroy(tree.gameObject);
    }

    [Fact]
    public void CraftingAndUpgradingPayOnlyThatQualitysBill()
    {
        var me = Play.Reset();
        var bench = Play.Spawn<CraftingStation>("piece_workbench", new Vector3(0f, 0f, 2f));
        me.SetLookDir(bench.transform.position - me.GetEyePoint());
        // Use while looking at the bench attaches it, which the Same check confirms before any
        // crafting.
        Play.Press("Use");
        Assert.Same(bench, me.GetCurrentCraftingStation());
        // These are the quality-1 materials plus quality 2's Carapace, Softtissue and Eitr.
        // Entrails are 20 against a bill of 12, so 8 must remain to show that only 12 were
        // charged.
        foreach (var (material, amount) in new[] { ("Entrails", 20), ("TrophyDraugr", 1), ("AncientSeed", 3), ("FineWood", 10), ("Carapace", 8), ("Softtissue", 6), ("Eitr", 4) })
            Play.Give(material, 1, amount);
        var recipe = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("RootboundMask").GetComponent<ItemDrop>().m_itemData);

        var mask = me.Craft(recipe);
        Assert.Equal(1, mask.m_quality);
        Assert.Equal(8, me.GetInventory().CountItems("$item_entrails"));
        Assert.Equal(0, me.GetInventory().CountItems("$item_finewood"));
        // Carapace is untouched by the first craft because it belongs only to the quality-2 bill.
        Assert.Equal(8, me.GetInventory().CountItems("$item_carapace"));

        // The upgrade returns the same item object at quality 2 and takes the quality-2 materials
        // to zero. The 8 spare entrails stay because entrails are not in that bill.
        Assert.Same(mask, me.Craft(recipe, mask));
        Assert.Equal(2, mask.m_quality);
        Assert.Equal(8, me.GetInventory().CountItems("$item_entrails"));
        Assert.Equal(0, me.GetInventory().CountItems("$item_carapace") + me.GetInventory().CountItems("$item_eitr"));
        // None of the quality-3 bill is carried, so the next upgrade must give null.
        Assert.Null(me.Craft(recipe, mask));
    }
}
