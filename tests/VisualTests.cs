// Petrified treatment, crown states, Rootbound Satchel, transformation visuals, and the reclaimed staff donor and icon.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backpacks;
using BELROLIA.RootboundWitch;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the mod's look through the running game. Each test resets the player, equips or crafts
/// items, runs frames, then reads the renderers, materials, transforms and networked ZDO integers
/// that the mod writes. Tests cover the petrified tools, the crown's branch growth, the armour set
/// looks and the permafrost body, a remote player's look driven only by its ZDO, the satchel's
/// crafting and upgrade path, the behaviour when the branch source is missing, and the reclaimed
/// staff's donor and icon. The ZDO keys and material suffixes kept as constants here tie the tests
/// to the names the mod writes.
/// </summary>
[Collection("Game")]
public class VisualTests
{
    private static readonly Color Permafrost = new Color(0.82f, 0.89f, 0.94f, 1f);
    private static readonly Color DvergerBlue = new Color(0.35f, 0.50f, 0.72f, 1f);
    /// <summary>
    /// Suffixes the mod appends to cloned material names: a quality-3 look ends in Charred and a
    /// quality-4 look ends in White.
    /// </summary>
    private const string Charred = "_RootboundAshlandsWalnut", White = "_RootboundPermafrostWhite";
    private const string CrownKey = "BELROLIA_RootboundVisualState", ArmourKey = "BELROLIA_RootboundArmourVisualState";

    public VisualTests(GameFixture game) { }

    /// <summary>
    /// The player's networked data object; visual states are read back from it as integers, and 0
    /// means no state.
    /// </summary>
    private static ZDO Zdo(Player player) => player.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// The true argument to GetComponentsInChildren includes inactive children, so hidden parts are
    /// still found by name.
    /// </summary>
    private static Transform Find(Component root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    // The worn instance of an item, by the donor material its placeholder model carries.
    private static Renderer Worn(Player player, string material) =>
        player.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.sharedMaterial && r.sharedMaterial.name.StartsWith(material));
    /// <summary>
    /// Both growth pieces are picked out by this name prefix, so a test counts them and reads their
    /// materials through this helper.
    /// </summary>
    private static Renderer[] Growth(Player player) => player.GetComponentsInChildren<Renderer>(true)
        .Where(r => r.name.StartsWith("Rootbound_BogWitchBranchCrown")).ToArray();
    /// <summary>
    /// Compares colours by summing the absolute red, green and blue differences and ignoring alpha;
    /// for example, values 0.005 apart on two channels give a sum of 0.01, which fails.
    /// </summary>
    private static bool Near(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.01f;
    /// <summary>
    /// True when b shows the same colour and texture as a and is not one of the mod's renamed
    /// clones, so a restored material must be a vanilla one.
    /// </summary>
    private static bool Looks(Material a, Material b) => a.color == b.color && a.mainTexture == b.mainTexture && !b.name.Contains("_Rootbound");
    /// <summary>
    /// Samples texel (1,1) of the named texture property, so a recolour shows up as a change in
    /// that one pixel.
    /// </summary>
    private static Color Pixel(Material m, string property = "_MainTex") => ((Texture2D)m.GetTexture(property)).GetPixel(1, 1);
    private static float Stature => RootboundWitchPlugin.FullSetVisualScale.Value;
    /// <summary>
    /// Runs the engine for 0.9 so that equip and ZDO changes reach the renderers before any
    /// assertion reads them.
    /// </summary>
    private static void Frames() => Engine.Run(0.9f);

    // A workbench before the player's eyes, used with "Use"; taken away again at the end of the test.
    private static IDisposable AtWorkbench()
    {
        // Spawns the bench just ahead of the player so that the "Use" press reaches it; the
        // assertion below confirms the player is now at this exact station.
        var bench = Play.Spawn<CraftingStation>("piece_workbench", new Vector3(0f, 1.2f, 1.5f));
        Play.Press("Use");
        Assert.Same(bench, Play.Me.GetCurrentCraftingStation());
        // Returned for a using declaration, so the bench is destroyed even when an assertion fails
        // partway through the test.
        return new Leave(bench.gameObject);
    }

    private sealed record Leave(GameObject Bench) : IDisposable
    {
        public void Dispose() => UnityEngine.Object.DestroyImmediate(Bench);
    }

    // Gives exactly the bill the game asks at that quality, crafts or upgrades, and returns the bill; none of it may be left.
    private static Dictionary<string, int> Craft(string item, ItemDrop.ItemData upgrade = null)
    {
        // Takes the first recipe whose output prefab has this name, so an item with two recipes is
        // crafted with the first one only.
        var recipe = ObjectDB.instance.m_recipes.First(r => r.m_item && r.m_item.name == item);
        // A new craft is quality 1 and an upgrade asks for the next quality; for example,
        // upgrading a quality-2 satchel uses the quality-3 amounts.
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        // Keeps only resources with a positive amount at that quality, so a material used only
        // when first crafted drops out of an upgrade bill.
        var bill = recipe.m_resources.Where(r => r.GetAmount(quality) > 0).ToDictionary(r => r.m_resItem.name, r => r.GetAmount(quality));
        foreach (var cost in bill) Play.Give(cost.Key, 1, cost.Value);
        var crafted = Assert.IsType<ItemDrop.ItemData>(Play.Me.Craft(recipe, upgrade));
        Assert.Equal(quality, crafted.m_quality);
        // The crafted item must be the only unequipped item left, which proves that every resource
        // given was consumed and that nothing else was produced.
        Assert.Equal(new[] { crafted }, Play.Me.GetInventory().GetAllItems().Where(i => !i.m_equipped));
        return bill;
    }

    /// <summary>
    /// Single fails on zero or on duplicates, so after an upgrade the item found is the same one
    /// that was upgraded.
    /// </summary>
    private static ItemDrop.ItemData Made(string item) => Play.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == item);

    [Fact]
    public void PetrifiedToolsCraftedAtTheWorkbenchCarryTheirTreatment()
    {
        var me = Play.Reset();
        using var bench = AtWorkbench();
        var colours = new List<Color>();
        foreach (var (tool, donor) in new[] { ("PetrifiedRootPick", "PickaxeAntler"), ("PetrifiedRootAxe", "AxeFlint") })
        {
            Craft(tool);
            Assert.True(me.EquipItem(Made(tool)));
            Frames();
            // The donor is the vanilla prefab; its shared material name becomes the prefix used to
            // find the worn copy.
            var donorMaterial = ObjectDB.instance.GetItemPrefab(donor).GetComponentInChildren<Renderer>(true).sharedMaterial;
            Color before = Pixel(donorMaterial), after = Pixel(Worn(me, donorMaterial.name).sharedMaterial);
            // The donor keeps its vanilla texel, which shows that the treatment was applied to a
            // copy and not to the shared texture.
            Assert.Equal(new Color(0.75f, 0.68f, 0.55f, 1f), before);
            // The worn copy must stay in the brown order (red over green over blue) and be at
            // least 0.2 darker in red than the donor.
            Assert.True(after.r > after.g && after.g > after.b && after.r < before.r - 0.2f, tool + " " + after);
            colours.Add(after);
        }
        // The pick and the axe must end up with different treatments, not with one shared tint.
        Assert.NotEqual(colours[0], colours[1]);
    }

    [Theory]
    [InlineData(1, 1, "bogwitch_branch")]
    [InlineData(2, 1, "bogwitch_branch")]
    [InlineData(3, 2, "bogwitch_branch" + Charred)]
    [InlineData(4, 3, "bogwitch_branch" + White)]
    public void OvergrowthCrownGrowsBogWitchBranchesColouredByItsQuality(int quality, int state, string material)
    {
        var me = Play.Reset();
        var crown = Play.Wear("RootboundOvergrowth", quality);
        Frames();
        Assert.Equal(state, Zdo(me).GetInt(CrownKey));
        var growth = Growth(me);
        Assert.Equal(2, growth.Length);
        Assert.All(growth, r => Assert.Equal(material, r.sharedMaterial.name));
        // The vanilla branch mesh on the BogWitch prefab is the source that the crown growth is
        // cut from.
        var branches = ZNetScene.instance.GetPrefab("BogWitch").transform.Find("Visual/branches").GetComponent<SkinnedMeshRenderer>().sharedMesh;
        var meshes = growth.Select(r => r.GetComponent<MeshFilter>().sharedMesh).ToArray();
        // Each piece keeps the full source vertex buffer while the triangles are split between the
        // two pieces, so the sum of their triangle counts must equal the source's count.
        Assert.All(meshes, m => Assert.Equal(branches.vertexCount, m.vertexCount));
        Assert.Equal(branches.triangles.Length, meshes.Sum(m => m.triangles.Length));

        me.UnequipItem(crown);
        Frames();
        // Removing the crown must destroy the growth and clear the state back to 0.
        Assert.Empty(Growth(me));
        Assert.Equal(0, Zdo(me).GetInt(CrownKey));
    }

    [Theory]
    [InlineData(false, 1, 1, "")]
    [InlineData(false, 2, 1, "")]
    [InlineData(false, 3, 2, Charred)]
    [InlineData(false, 4, 3, White)]
    [InlineData(true, 1, 4, "")]
    [InlineData(true, 4, 4, "")]
    public void SetAndQualityGiveTheArmourStateAndLookUntilTheSetComesOff(bool caller, int quality, int state, string look)
    {
        var me = Play.Reset();
        var original = ObjectDB.instance.GetItemPrefab("ArmorRootChest").GetComponentInChildren<Renderer>(true).sharedMaterial;
        if (caller) Play.WearCallerSet(quality); else Play.WearFullSet(quality);
        Frames();
        Assert.Equal(state, Zdo(me).GetInt(ArmourKey));
        Assert.Equal(quality, Zdo(me).GetInt("BELROLIA_RootboundSupportTier"));
        foreach (var piece in new[] { "helmetroot_mat", "armorrootchest_mat", "armorrootlegs_mat" })
            Assert.Equal(look.Length > 0, look.Length > 0 && Worn(me, piece).sharedMaterial.name.Contains(look));

        // Taking off only the helmet breaks the set; the chest must then return to a
        // vanilla-looking material and carry no property block.
        me.UnequipItem(me.GetInventory().GetAllItems().First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet));
        Frames();
        Assert.Equal(0, Zdo(me).GetInt(ArmourKey));
        var chest = Worn(me, "armorrootchest_mat");
        Assert.True(Looks(original, chest.sharedMaterial), chest.sharedMaterial.name);
        Assert.False(chest.HasPropertyBlock());
    }

    [Fact]
    public void QualityFourSetTurnsTheWearerPermafrostAndBackWhenItComesOff()
    {
        var me = Play.Reset();
        var visual = Find(me, "Visual");
        var body = me.GetComponentInChildren<SkinnedMeshRenderer>();
        Color skin = body.sharedMaterial.GetColor("_SkinColor");
        var chest = body.sharedMaterial.GetTexture("_ChestTex");
        Play.WearFullSet(4);
        Frames();
        // The Visual transform is scaled to the configured full-set scale and returns to 1 when
        // the set breaks.
        Assert.Equal(Stature, visual.localScale.x, 3);
        var legs = Worn(me, "armorrootlegs_mat");
        Assert.Contains(White, legs.sharedMaterial.name);
        var block = new MaterialPropertyBlock();
        legs.GetPropertyBlock(block);
        // The permafrost tint on the legs is applied through a property block on top of the white
        // material, not in the material colour.
        Assert.True(Near(Permafrost, block.GetColor("_Color")));
        // A full quality-4 set adds three crystal markers.
        Assert.Equal(3, me.GetComponentsInChildren<RootboundPermafrostCrystalMarker>().Length);
        Assert.True(Near(DvergerBlue, body.sharedMaterial.GetColor("_SkinColor")));
        // The body material's chest texture is swapped for a new, blue-dominant texture; the same
        // original reference must come back afterwards.
        Assert.NotSame(chest, body.sharedMaterial.GetTexture("_ChestTex"));
        Color frost = Pixel(body.sharedMaterial, "_ChestTex");
        Assert.True(frost.b > frost.g && frost.g > frost.r, frost.ToString());

        // The helmet leaves the body model's materials as they are: what comes back is the mod's own restore.
        me.UnequipItem(me.GetInventory().GetAllItems().First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet));
        Frames();
        Assert.Equal(1f, visual.localScale.x, 3);
        Assert.Empty(me.GetComponentsInChildren<RootboundPermafrostCrystalMarker>());
        Assert.Equal(skin, body.sharedMaterial.GetColor("_SkinColor"));
        Assert.Same(chest, body.sharedMaterial.GetTexture("_ChestTex"));
        Assert.DoesNotContain(White, legs.sharedMaterial.name);
    }

    [Fact]
    public void BackGrowthOnlyOnCrownWearers()
    {
        var me = Play.Reset();
        Play.WearFullSet(4);
        Frames();
        // The full set alone adds no growth; growth needs the crown to be worn.
        Assert.Empty(Growth(me));
        Play.Wear("RootboundOvergrowth");
        Frames();
        Assert.Equal(2, Growth(me).Length);
    }

    [Fact]
    public void SecondPlayersLookFollowsItsZdo()
    {
        Play.Reset();
        // local: false gives a player whose look must come from its ZDO, since nothing local
        // writes one for it.
        var other = World.SpawnPlayer(new Vector3(4f, 0f, 0f), local: false);
        foreach (var piece in new[] { "RootboundMask", "RootboundHarness", "RootboundLeggings", "RootboundOvergrowth" })
        {
            var item = other.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(piece), 1);
            item.m_quality = 3;
            Assert.True(other.EquipItem(item));
        }
        Frames();
        var visual = Find(other, "Visual");
        // Equipping quality-3 pieces on this player changes nothing; only the ZDO values set below
        // change its look.
        Assert.Equal(1f, visual.localScale.x, 3);
        Assert.Empty(Growth(other));
        Assert.DoesNotContain(Charred, Worn(other, "helmetroot_mat").sharedMaterial.name);

        // What the other peer writes into its player's ZDO.
        var zdo = Zdo(other);
        zdo.Set(CrownKey, 2);
        zdo.Set(ArmourKey, 2);
        zdo.Set("BELROLIA_RootboundSupportTier", 3);
        Frames();
        // Armour state 2 with support tier 3 scales the remote player and makes its helmet
        // charred, and crown state 2 grows charred branches.
        Assert.Equal(Stature, visual.localScale.x, 3);
        Assert.Contains(Charred, Worn(other, "helmetroot_mat").sharedMaterial.name);
        Assert.Equal(2, Growth(other).Length);
        Assert.All(Growth(other), r => Assert.EndsWith(Charred, r.sharedMaterial.name));
    }

    [Fact]
    public void SatchelIsCraftedAndUpgradedThroughBackpacks()
    {
        var me = Play.Reset();
        using var bench = AtWorkbench();
        var steps = new[]
        {
            (new Dictionary<string, int> { ["Entrails"] = 8, ["TrophyDraugr"] = 1, ["LeatherScraps"] = 6, ["FineWood"] = 4 }, (4, 3)),
            (new Dictionary<string, int> { ["Carapace"] = 8, ["Softtissue"] = 6, ["Eitr"] = 4 }, (5, 3)),
            (new Dictionary<string, int> { ["AskHide"] = 8, ["CelestialFeather"] = 4, ["CharredBone"] = 8 }, (5, 4)),
            (new Dictionary<string, int> { ["FrostCore"] = 3, ["Frostwood"] = 12, ["MooseHide"] = 6 }, (6, 4)),
        };
        ItemDrop.ItemData satchel = null;
        foreach (var (bill, size) in steps)
        {
            // Dictionary equality compares contents, so the bill must match in every name and
            // amount, whatever the order.
            Assert.Equal(bill, Craft("RootboundSatchel", satchel));
            satchel = Made("RootboundSatchel");
            Assert.Equal(size, ConfigLoader.Definitions["RootboundSatchel"].GetSize(satchel.m_quality));
        }

        // No backpack is equipped before the satchel, so the value read after equipping can only
        // come from this item.
        Assert.Null(API.GetEquippedBackpack());
        Assert.True(me.EquipItem(satchel));
        Frames();
        Assert.Same(satchel, API.GetEquippedBackpack());
        var worn = Assert.Single(API.GetBackpackVisual(me));
        // The single backpack visual must hang under the player's own transform.
        Assert.True(worn.transform.IsChildOf(me.transform));
    }

    [Theory]
    [InlineData(3, 0)]
    [InlineData(4, 3)]
    public void OnlyAQualityFourSatchelTurnsWhiteWithThePermafrostSet(int quality, int state)
    {
        var me = Play.Reset();
        Play.WearFullSet(4);
        Play.Wear("RootboundSatchel", quality);
        Frames();
        Assert.Equal(state, Zdo(me).GetInt("BELROLIA_RootboundSatchelVisualState"));
        var body = Find(API.GetBackpackVisual(me)[0].transform, "BackpackBody").GetComponent<Renderer>();
        // Only state 3 (a quality-4 satchel with the quality-4 set) turns the BackpackBody
        // renderer white; quality 3 leaves state 0.
        Assert.Equal(state == 3, body.sharedMaterial.name.Contains(White));
    }

    [Fact]
    public void BogWitchWithoutBranchesLeavesTheCrownBareAndSaysSo()
    {
        var me = Play.Reset();
        var branches = ZNetScene.instance.GetPrefab("BogWitch").transform.Find("Visual/branches").GetComponent<Renderer>();
        var material = branches.sharedMaterial;
        int logged = Engine.Log.Count;
        // Gives the prefab's branch renderer a plain material and another name, so the extraction
        // finds no growth geometry.
        branches.sharedMaterial = new Material(Shader.Find("Standard")) { name = "bogwitch_cloth" };
        branches.name = "cloth";
        try
        {
            // Clears the cached extraction so that the next crown equip extracts again from the
            // changed prefab.
            BogWitchBackGrowth.Clear();
            Play.Wear("RootboundOvergrowth");
            Frames();
            Assert.Empty(Growth(me));
            Assert.Contains(Engine.Log.Skip(logged), l => l.Contains("Bog Witch branch extraction found no named growth geometry"));
            // The crown state is still written even though no growth could be built.
            Assert.Equal(1, Zdo(me).GetInt(CrownKey));
            Assert.Empty(Engine.Exceptions);
        }
        finally
        {
            // Restores the prefab and clears the cache again, so later tests extract from the real
            // branches and not from the empty result.
            branches.sharedMaterial = material;
            branches.name = "branches";
            BogWitchBackGrowth.Clear();
            Engine.Run(5.1f);
        }
    }

    [Fact]
    public void ReclaimedStaffLeavesItsDonorAsTheVanillaPlaceholderAndShowsItsIcon()
    {
        var me = Play.Reset();
        var crook = Play.Wear("RootboundCrook");
        Frames();
        var held = Find(me, "RightHand");
        // The lights carried over from the donor are switched off on the held copy only; the
        // checks further down show that the donor keeps them on.
        Assert.All(held.GetComponentsInChildren<Light>(true), l => Assert.False(l.enabled));
        Assert.Contains(held.GetComponentsInChildren<Renderer>(true), r => r.sharedMaterial && r.sharedMaterial.name.Contains("_ReclaimedBark"));

        // The donor, StaffFireball, against its line in the stand-in's data file.
        var donor = ObjectDB.instance.GetItemPrefab("StaffFireball");
        using var data = typeof(VanillaPrefabs).Assembly.GetManifestResourceStream("Valheim.vanilla-prefabs.txt");
        // Reads the StaffFireball line from the embedded prefab data and splits it into
        // space-separated tokens.
        var line = new StreamReader(data).ReadToEnd().Split('\n').First(l => l.StartsWith("StaffFireball ")).Trim().Split(' ');
        foreach (var token in line.Where(t => t.Contains("Light.") || t.Contains("startColor.")))
        {
            // A token that starts with '@' names a child path before its colon, with '+' standing
            // for a space. For example, "@a+b:Light.range=4" finds child "a b" with member
            // "Light.range" and value [4]. A token without '@' gives colon -1, so it reads from
            // the root.
            int colon = token.StartsWith('@') ? token.IndexOf(':') : -1;
            var node = colon < 0 ? donor.transform : donor.transform.Find(token.Substring(1, colon - 1).Replace('+', ' '));
            // The member is the text between the colon and '='. Values are comma-separated floats
            // parsed with the invariant culture, so a colour token needs four of them.
            var (member, value) = (token.Substring(colon + 1).Split('=')[0], token.Split('=')[1].Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            Color Colour() => new Color(value[0], value[1], value[2], value[3]);
            var light = node.GetComponent<Light>();
            var main = node.GetComponent<ParticleSystem>()?.main;
            object actual = member switch
            {
                "Light.color" => light.color == Colour(), "Light.intensity" => light.intensity == value[0], "Light.range" => light.range == value[0],
                "ParticleSystem.startColor.colorMin" => main.Value.startColor.colorMin == Colour(),
                _ => main.Value.startColor.colorMax == Colour(),
            };
            Assert.True((bool)actual, token);
        }
        Assert.All(donor.GetComponentsInChildren<Light>(true), l => Assert.True(l.enabled));
        Assert.All(donor.GetComponentsInChildren<ParticleSystem>(true), p => Assert.True(p.emission.enabled));
        // The donor's UpgraderGlow stays inactive, and its model keeps one white vanilla material;
        // the staff changes none of these on the prefab.
        Assert.False(donor.transform.Find("attach/UpgraderGlow").gameObject.activeSelf);
        var model = donor.transform.Find("attach/model").GetComponent<Renderer>();
        Assert.True(model.enabled);
        Assert.Equal("stafffireball_mat", Assert.Single(model.sharedMaterials).name);
        Assert.Equal(Color.white, model.sharedMaterial.color);
        // No log line about donor visual properties may appear across the whole run.
        Assert.DoesNotContain(Engine.Log, l => l.Contains("visual properties on its donor"));

        var icon = Assert.Single(crook.m_shared.m_icons);
        using var png = typeof(RootboundWitchPlugin).Assembly.GetManifestResourceStream("BELROLIA.RootboundWitch.Icons.rootbound_crook.png");
        var header = new byte[24];
        png.ReadExactly(header);
        // In a PNG, the 8-byte signature and the IHDR chunk's length and type fields come first,
        // so width and height are big-endian at offsets 16 and 20.
        int width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
        Assert.Equal((width, height), (icon.texture.width, icon.texture.height));
        Assert.Equal(new Rect(0, 0, width, height), icon.rect);
        // The icon must be a sprite of its own, not the donor's first icon.
        Assert.NotSame(donor.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], icon);
    }
}
