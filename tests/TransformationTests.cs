// The foods, charm, wisp and overgrowth, and the full-set transformation, played through the player's actions.
using System.Linq;
using BELROLIA.RootboundWitch;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class TransformationTests : System.IDisposable
{
    /// <summary>
    /// Holds spawned props, biome overrides and the water volume; xUnit creates a fresh instance
    /// for each test and calls Dispose afterwards, which destroys all of them so nothing leaks into
    /// the next test.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> _placed = new();

    private static Player Me => Play.Me;
    /// <summary>
    /// Status effects are looked up by the stable hash of their name.
    /// </summary>
    private static bool Has(Character c, string effect) => c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());
    private static bool Shown(string text) => MessageHud.instance.m_shown.Contains(text);
    /// <summary>
    /// Counts by the prefab's shared item name, so every stack carrying that name in the inventory
    /// is included.
    /// </summary>
    private static int Count(string prefab) => Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    public void Dispose()
    {
        foreach (var go in _placed) Object.DestroyImmediate(go);
    }

    private GameObject Place(string prefab, Vector3 position)
    {
        var go = World.Spawn(prefab, position);
        _placed.Add(go);
        return go;
    }

    // Another player nearby whose state reaches this game only through its ZDO: in its own game (as the local player there)
    // it puts on the full set, which the mod publishes; here its equipment is unknown.
    private static Player Peer(Vector3 position, int fullSetQuality)
    {
        // The local player is saved because the peer is dressed while it acts as the local player;
        // it is restored further down.
        var me = Me;
        var peer = World.SpawnPlayer(position);
        if (fullSetQuality > 0) Play.WearFullSet(fullSetQuality);
        // One second gives the mod time to publish the peer's full set to its ZDO before the
        // equipment is stripped.
        Engine.Run(1f);
        // After unequipping, only the ZDO still records that the peer wore the set.
        foreach (var item in peer.GetInventory().GetAllItems().ToArray()) peer.UnequipItem(item, false);
        Player.m_localPlayer = me;
        // A remote owner on the ZDO makes this game treat the peer as another client's player.
        peer.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.NewRemoteUID());
        return peer;
    }

    /// <summary>
    /// Spends 30 stamina so the bar sits below its maximum and can rise, waits 1.1 s before
    /// starting to measure, then returns the gain over exactly one second.
    /// </summary>
    private static float StaminaRegenPerSecond()
    {
        Me.UseStamina(30f);
        Engine.Run(1.1f);
        float start = Me.GetStamina();
        Engine.Run(1f);
        return Me.GetStamina() - start;
    }

    private static bool Eat(string prefab)
    {
        var item = Play.Give(prefab);
        // ConsumeItem returns false when the food is refused, and the tests read that as not
        // eaten.
        return Me.ConsumeItem(Me.GetInventory(), item);
    }

    [Fact]
    public void J11_ForestFoodsFeedEitrAndTheMeadTamesTheNearestCreature()
    {
        Play.Reset();
        Assert.True(Eat("RootboundMossbread"));
        Assert.True(Eat("RootboundShortcake"));
        Engine.Run(0.1f);
        // The two foods together give 85 maximum eitr, and maximum health is the base 25 plus 20.
        Assert.Equal(85f, Me.GetMaxEitr(), 1);
        Assert.Equal(25f + 20f, Me.GetMaxHealth(), 1);

        // The boar at 4 m is tamed and the one at 15 m is not, so only the nearer creature is
        // affected, and the mead is used up.
        var near = Play.Spawn<Character>("Boar", new Vector3(4f, 0f, 0f));
        var far = Play.Spawn<Character>("Boar", new Vector3(15f, 0f, 0f));
        Assert.True(Eat("RootboundCommunionMead"));
        Assert.True(near.IsTamed());
        Assert.False(far.IsTamed());
        Assert.Equal(0, Count("RootboundCommunionMead"));
    }

    [Fact]
    public void CommunionMeadWithNoCreatureInRangeSaysSoAndIsKept()
    {
        Play.Reset();
        // A boar at 25 m is out of range: the mead is refused, a message is shown and the item
        // stays in the inventory.
        var boar = Play.Spawn<Character>("Boar", new Vector3(25f, 0f, 0f));
        Assert.False(Eat("RootboundCommunionMead"));
        Assert.True(Shown("No untamed creature is near enough."));
        Assert.False(boar.IsTamed());
        Assert.Equal(1, Count("RootboundCommunionMead"));
    }

    [Fact]
    public void J12_CharmRaisesMagicGivesEitrFeatherFallAndShortensTheForsakenPower()
    {
        Play.Reset();
        Me.SetGuardianPower("GP_Eikthyr");
        Play.Wear("RootboundCharm");
        Engine.Run(0.1f);
        // GetSkillLevel includes modifiers while m_level is the raw level, so the difference is
        // the charm's bonus of 40.
        Assert.Equal(40f, Me.GetSkills().GetSkillLevel(Skills.SkillType.ElementalMagic) - Me.GetSkills().GetSkill(Skills.SkillType.ElementalMagic).m_level);
        Assert.Equal(40f, Me.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic) - Me.GetSkills().GetSkill(Skills.SkillType.BloodMagic).m_level);
        Assert.Equal(40f, Me.GetMaxEitr(), 1);

        // After a drop from 6 m the player lands with full health, which shows that feather fall
        // prevents fall damage.
        Me.transform.position = new Vector3(0f, 6f, 0f);
        Engine.Run(2f);
        Assert.True(Me.IsOnGround());
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());

        Play.Press("GP");
        Assert.True(Has(Me, "GP_Eikthyr"));
        // With the charm, the cooldown after activating the power is 420 s.
        Assert.Equal(420f, Me.m_guardianPowerCooldown, 0);
    }

    [Fact]
    public void J13_RootboundWispCarriesMoreAndKeepsTheMistAway()
    {
        Play.Reset();
        float before = Me.GetMaxCarryWeight();
        Play.Wear("RootboundWisp");
        Assert.Equal(before + 150f, Me.GetMaxCarryWeight());
        Assert.True(Has(Me, "Demister"));
    }

    [Fact]
    public void J14_OvergrowthProtectsFromFrostAndShowsItsQuality()
    {
        Play.Reset();
        Play.Wear("RootboundOvergrowth", 3);
        Engine.Run(1f);
        Assert.True(Has(Me, "CapeLox"));
        // At quality 3 the published visual state is 2.
        Assert.Equal(2, Me.GetComponent<ZNetView>().GetZDO().GetInt("BELROLIA_RootboundVisualState"));
        float health = Me.GetHealth();
        Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_frost = 10f } });
        // Frost damage of 10 costs only 5 health.
        Assert.Equal(5f, health - Me.GetHealth(), 1);
    }

    [Fact]
    public void J27_TheFullSetRefusesMetalAndMeat()
    {
        Play.Reset();
        var axe = Play.Wear("AxeBronze");
        // The bronze axe equipped before the set goes on is taken off once the set is worn.
        Play.WearFullSet(1);
        Engine.Run(0.1f);
        Assert.False(Me.IsItemEquiped(axe));
        Assert.True(Shown("The roots refuse worked metal."));
        Assert.False(Me.EquipItem(Play.Give("Battleaxe")));
        Assert.False(Eat("CookedMeat"));
        Assert.True(Shown(Localization.instance.Localize("$msg_rootbound_reject_meat")));
        Assert.True(Eat("Bread"));
    }

    // By recipe: Battleaxe (Iron) and AxeBronze (Bronze); by name: AxeIron has no recipe; neither: AxeFlint, the petrified pick.
    [Theory]
    [InlineData("Battleaxe", true)]
    [InlineData("AxeBronze", true)]
    [InlineData("AxeIron", true)]
    [InlineData("AxeFlint", false)]
    [InlineData("PetrifiedRootPick", false)]
    public void MetalIsJudgedByRecipeAndByName(string prefab, bool metal)
    {
        Play.Reset();
        Play.WearFullSet(2);
        // EquipItem returns false for metal items, so equipping succeeds exactly when the item is
        // not metal.
        Assert.Equal(!metal, Me.EquipItem(Play.Give(prefab)));
    }

    [Theory]
    [InlineData("CookedMeat", null, false)]
    [InlineData("Sausages", null, false)]
    [InlineData("Bread", null, true)]
    [InlineData("Bread", "bread", false)]
    [InlineData("CookedMeat", "fish", true)]
    public void AnimalFoodIsJudgedByTheConfiguredFragments(string food, string fragments, bool eaten)
    {
        Play.Reset();
        Play.WearFullSet(1);
        // The token setting is shared by every test, so it is saved and restored in finally even
        // when the assertion fails; "bread" makes Bread count as animal food, and "fish" replaces
        // the defaults so CookedMeat passes.
        var saved = RootboundWitchPlugin.AnimalFoodTokens.Value;
        if (fragments != null) RootboundWitchPlugin.AnimalFoodTokens.Value = fragments;
        try { Assert.Equal(eaten, Eat(food)); }
        finally { RootboundWitchPlugin.AnimalFoodTokens.Value = saved; }
    }

    // The hit as taken: fire and frost against an unchanged blunt part (armour scales all three alike).
    [Theory]
    [InlineData(1, 1.5f, 1f)]
    [InlineData(3, 1.5f, 1f)]
    [InlineData(4, 2f, 0f)]
    public void FireHurtsMoreAndPermafrostFeelsNoFrost(int quality, float fire, float frost)
    {
        Play.Reset();
        Play.WearFullSet(quality);
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f, m_fire = 10f, m_frost = 10f } };
        Me.Damage(hit);
        // Damage changes the hit in place, so the ratios against blunt read what was applied: fire
        // is 1.5 at qualities 1 to 3 and 2 at quality 4, while frost goes from 1 to 0 at quality
        // 4.
        Assert.Equal(fire, hit.m_damage.m_fire / hit.m_damage.m_blunt, 3);
        Assert.Equal(frost, hit.m_damage.m_frost / hit.m_damage.m_blunt, 3);
    }

    [Fact]
    public void J28_StandingStillRootsTheWearerWhoHealsAndCannotMoveUntilUprooted()
    {
        Play.Reset();
        Play.WearFullSet(1);
        Me.SetHealth(10f);
        // After standing still for 4.5 s the wearer is rooted, and health rises from 10 to above
        // 12.
        Engine.Run(4.5f);
        Assert.True(Shown(Localization.instance.Localize("$msg_rootbound_rooted")));
        Assert.True(Me.GetHealth() > 12f);
        float z = Me.transform.position.z;
        Play.Hold("Forward", 1f);
        // One second of pressing forward does not move the rooted wearer; after two more seconds
        // the wearer is uprooted and moves more than 1 m.
        Assert.Equal(z, Me.transform.position.z);
        Play.Hold("Forward", 2f);
        Assert.True(Shown(Localization.instance.Localize("$msg_rootbound_uprooted")));
        Assert.True(Me.transform.position.z > z + 1f);
    }

    [Fact]
    public void RootHoldKeepsItsDelayDurationAndCooldown()
    {
        Play.Reset();
        Play.WearFullSet(1);
        string rooted = Localization.instance.Localize("$msg_rootbound_rooted"), uprooted = Localization.instance.Localize("$msg_rootbound_uprooted");
        // Rooting happens between 3.5 s and 4.2 s of stillness, and uprooting takes between 2.4 s
        // and 2.8 s of holding forward.
        Engine.Run(3.5f);
        Assert.False(Shown(rooted));
        Engine.Run(0.7f);
        Assert.True(Shown(rooted));
        Play.Hold("Forward", 2.4f);
        Assert.False(Shown(uprooted));
        Play.Hold("Forward", 0.4f);
        Assert.True(Shown(uprooted));
        // The message list is cleared so the first rooted message does not count again; rooting
        // cannot return within 9 s but does within 10.5 s.
        MessageHud.instance.m_shown.Clear();
        Engine.Run(9f);
        Assert.False(Shown(rooted));
        Engine.Run(1.5f);
        Assert.True(Shown(rooted));
    }

    // A living tree within reach heals the wearer; at quality 4 only the Deep North does.
    [Theory]
    [InlineData(1, true, Heightmap.Biome.Meadows, true)]
    [InlineData(1, false, Heightmap.Biome.Meadows, false)]
    [InlineData(4, true, Heightmap.Biome.Meadows, false)]
    [InlineData(4, false, Heightmap.Biome.DeepNorth, true)]
    public void J29_TreeBlessingHealsAndTurnsToTheDeepNorthAtQualityFour(int quality, bool tree, Heightmap.Biome biome, bool heals)
    {
        Play.Reset();
        if (tree) Place("Beech1", new Vector3(6f, 0f, 0f));
        // The biome override covers a 20 m radius around the origin and is added to _placed so it
        // is removed afterwards.
        _placed.Add(World.SetBiome(Vector3.zero, 20f, biome).gameObject);
        Play.WearFullSet(quality);
        Me.SetHealth(10f);
        Engine.Run(3f);
        // Healing counts only if health climbs from 10 to above 12 within 3 s.
        Assert.Equal(heals, Me.GetHealth() > 12f);
    }

    [Theory]
    [InlineData("stone_floor_2x2", true)]
    [InlineData("wood_floor", false)]
    public void WorkedStoneWithersTheWearer(string floor, bool withers)
    {
        Play.Reset();
        Place(floor, new Vector3(0f, 0.5f, 0f));
        // The player is placed on the floor piece, and withering means losing more than 3 health
        // in 3 s.
        Me.transform.position = new Vector3(0f, 0.5f, 0f);
        Play.WearFullSet(1);
        Engine.Run(3f);
        Assert.Equal(withers, Me.GetHealth() < Me.GetMaxHealth() - 3f);
    }

    [Fact]
    public void J30_KinshipGreydwarfsSpareTheWearerWhoGainsEitrAndPermafrostSneak()
    {
        Play.Reset();
        Play.WearFullSet(4);
        var greydwarf = Play.Spawn<MonsterAI>("Greydwarf", new Vector3(2f, 0f, 0f));
        Engine.Run(2f);
        Assert.Null(greydwarf.GetTargetCreature());
        Assert.False(BaseAI.IsEnemy(Me, greydwarf.GetComponent<Character>()) || BaseAI.IsEnemy(greydwarf.GetComponent<Character>(), Me));
        float health = Me.GetHealth();
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 30f } };
        hit.SetAttacker(greydwarf.GetComponent<Character>());
        Me.Damage(hit);
        // The greydwarf's 30-slash hit leaves the wearer's health unchanged.
        Assert.Equal(health, Me.GetHealth());
        // At quality 4 each of the three pieces gives 6 + 6 × 4 = 30 eitr, 90 in total, and 0.08 +
        // 0.04 × 3 = 0.2 regen, 0.6 in total.
        Assert.Equal(3 * (6f + 6f * 4), Me.GetMaxEitr(), 1);
        Assert.Equal(3 * (0.08f + 0.04f * 3), Me.GetEquipmentEitrRegenModifier(), 3);
        Assert.True(Has(Me, "SE_RootboundPermafrostSneak"));
        Assert.Equal(50f, Me.GetSkills().GetSkillLevel(Skills.SkillType.Sneak) - Me.GetSkills().GetSkill(Skills.SkillType.Sneak).m_level);

        // Removing the helmet breaks the full set, and within 0.5 s the greydwarf targets the
        // player.
        Me.UnequipItem(Me.GetInventory().GetAllItems().First(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet));
        Engine.Run(0.5f);
        Assert.Same(Me, greydwarf.GetTargetCreature());
    }

    [Theory]
    [InlineData(1, false)]
    [InlineData(2, true)]
    public void DvergrBefriendTheWearerFromQualityTwo(int quality, bool marked)
    {
        Play.Reset();
        Play.WearFullSet(quality);
        Play.Wear("PetrifiedRootAxe");
        // The Dverger stands 1.2 m in front of the player, within reach of the axe swing that
        // follows.
        var dverger = Play.Spawn<MonsterAI>("Dverger", new Vector3(0f, 0f, 1.2f));
        Engine.Run(1f);
        Assert.Equal(marked, Has(Me, "SE_RootboundDvergerMarked"));
        // Struck by the wearer, the Dverger is aggravated: it turns on an unmarked wearer only.
        Play.Press("Attack");
        // Health below 200 shows that the swing landed.
        Assert.True(dverger.GetComponent<Character>().GetHealth() < 200f);
        Assert.Equal(marked ? null : Me, dverger.GetTargetCreature());
        Assert.Equal(!marked, BaseAI.IsEnemy(Me, dverger.GetComponent<Character>()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AFallingTreeSparesOnlyTheWearer(bool wearer)
    {
        Play.Reset();
        if (wearer) Play.WearFullSet(1);
        float health = Me.GetHealth();
        // The log is spawned 4 m above the player and falls for 1.5 s.
        Place("Beech_log", new Vector3(0f, 4f, 0f));
        Engine.Run(1.5f);
        Assert.Equal(wearer, Me.GetHealth() == health);
    }

    [Fact]
    public void HomeBiomeStaminaWetImmunityAndTheDoubleJump()
    {
        Play.Reset();
        Play.WearFullSet(2);
        // The jump is held for 0.3 s; a second press in midair raises vertical speed by more than
        // 2 over the first jump.
        Play.Press("Jump", 0.3f);
        float single = Me.GetVelocity().y;
        Play.Press("Jump", 0f);
        Assert.True(Me.GetVelocity().y > single + 2f);
        Engine.Run(1f);

        float meadows = StaminaRegenPerSecond();
        _placed.Add(World.SetBiome(Vector3.zero, 20f, Heightmap.Biome.BlackForest).gameObject);
        // In the Black Forest, stamina regeneration is 1.2 times the Meadows rate.
        Assert.Equal(meadows * 1.2f, StaminaRegenPerSecond(), 1);

        // A 10 × 2 × 10 box collider on the Water layer around the player makes them swim, and the
        // test checks that no Wet effect follows.
        var water = new GameObject("Water") { layer = LayerMask.NameToLayer("Water") };
        water.AddComponent<BoxCollider>().size = new Vector3(10f, 2f, 10f);
        _placed.Add(water);
        Engine.Run(0.5f);
        Assert.True(Me.IsSwimming());
        Assert.False(Has(Me, "Wet"));
    }

    [Fact]
    public void TheCallerSetJumpsHigher()
    {
        Play.Reset();
        Play.Press("Jump", 0f);
        float plain = Me.GetVelocity().y;
        Engine.Run(1f);
        Play.WearCallerSet(1);
        Engine.Run(1f);
        Play.Press("Jump", 0f);
        // The caller set raises jump speed by more than 10 %.
        Assert.True(Me.GetVelocity().y > plain * 1.1f);
    }

    [Theory]
    [InlineData("Boar", true, true)]
    [InlineData("TentaRoot_wild", true, false)]
    [InlineData("Boar", false, false)]
    public void J31_KillingAMeatBearingCreatureCostsRunAndJump(string creature, bool mine, bool penalised)
    {
        Play.Reset();
        // Run and Jump both start at 20; the penalty drops each to 15, while a TentaRoot kill or a
        // kill by another player leaves them at 20.
        foreach (var skill in new[] { Skills.SkillType.Run, Skills.SkillType.Jump }) Me.GetSkills().GetSkill(skill).m_level = 20f;
        Play.WearFullSet(1);
        Play.Wear("PetrifiedRootAxe");
        var victim = Play.Spawn<Character>(creature, new Vector3(0f, 0f, 1.2f));
        victim.SetHealth(5f);
        if (mine) Play.Press("Attack");
        else
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 100f } };
            // A peer with quality 0 wears nothing, so the kill is credited to another player
            // rather than to the wearer.
            hit.SetAttacker(Peer(new Vector3(3f, 0f, 0f), 0));
            victim.Damage(hit);
            Engine.Run(0.1f);
        }
        // Unity's boolean test on an object is false once it has been destroyed, so this checks
        // that the victim died.
        Assert.False(victim);
        float expected = penalised ? 15f : 20f;
        Assert.Equal(expected, Me.GetSkills().GetSkill(Skills.SkillType.Run).m_level);
        Assert.Equal(expected, Me.GetSkills().GetSkill(Skills.SkillType.Jump).m_level);
    }

    [Fact]
    public void J32_AWearerNearbySharesStaminaAndComfortAndIsSlowedForIt()
    {
        Play.Reset();
        float alone = StaminaRegenPerSecond();
        // A peer wearing the quality-2 set 5 m away doubles the player's stamina regeneration.
        Peer(new Vector3(5f, 0f, 0f), 2);
        Engine.Run(1f);
        Assert.True(Has(Me, "SE_RootboundSharedVigor"));
        Assert.Equal(alone * 2f, StaminaRegenPerSecond(), 1);

        Place("fire_pit", new Vector3(2f, 0f, 0f));
        Engine.Run(21f, 0.1f);
        // While sharing comfort with the peer near the fire, Rested lasts 480 + 60 × 20 = 1680 s.
        Assert.Equal(480f + 60f * 20, Me.GetSEMan().GetStatusEffect("Rested".GetStableHashCode()).m_ttl);

        Play.WearFullSet(1);
        Play.Hold("Forward", 1f);
        // Once the player wears the set, one second of walking forward covers about 4 × 0.85 = 3.4
        // m.
        Assert.Equal(4f * 0.85f, Me.transform.position.z, 0.1f);
    }

    // The wearer gets no vigor from itself; two wearers nearby give it once.
    [Theory]
    [InlineData(true, 0, 1f)]
    [InlineData(false, 2, 2f)]
    public void TheAuraSkipsTheWearerAndDoesNotStack(bool wearing, int peers, float regen)
    {
        Play.Reset();
        float alone = StaminaRegenPerSecond();
        if (wearing) Play.WearFullSet(1);
        for (int i = 0; i < peers; i++) Peer(new Vector3(4f + i, 0f, 0f), 1);
        Engine.Run(1f);
        Assert.Equal(peers > 0, Has(Me, "SE_RootboundSharedVigor"));
        // Two peers still give exactly one SharedVigor effect, and wearing the set with no peers
        // gives none and leaves regeneration unchanged.
        Assert.Equal(peers > 0 ? 1 : 0, Me.GetSEMan().GetStatusEffects().Count(se => se.name == "SE_RootboundSharedVigor"));
        Assert.Equal(alone * regen, StaminaRegenPerSecond(), 1);
    }
}
