// The Bog Witch, the Galdr Charter and the companions, through the player's hands.
using System.Collections.Generic;
using System.Linq;
using BELROLIA.RootboundWitch;
using UnityEngine;
using Xunit;

/// <summary>
/// The shared "Game" collection puts these tests on the one world GameFixture booted. With
/// parallelization disabled for the assembly, they never run alongside the other classes that
/// change that world.
/// </summary>
[Collection("Game")]
public class CompanionTests
{
    /// <summary>
    /// The fixture is taken only so xUnit boots the world before the first test. The instance
    /// itself is not kept.
    /// </summary>
    public CompanionTests(GameFixture game) { }

    // A clean player (no Bog Witch recognition, no Charter) looking ahead.
    private static Player Fresh()
    {
        var me = Play.Reset();
        // Forward is world +z from the origin where Reset leaves the player. Tests that aim
        // elsewhere set their own direction afterwards.
        me.SetLookDir(Vector3.forward);
        return me;
    }

    // Full set at quality 4, the charm and the three forest foods: 240 eitr for the great summons.
    private static Player Caster()
    {
        var me = Fresh();
        Play.WearFullSet(4);
        Play.Wear("RootboundCharm");
        foreach (var food in new[] { "RootboundMossbread", "RootboundBilberryMash", "RootboundShortcake" }) me.UseItem(null, Play.Give(food), false);
        // A tenth of a second of world time lets the eaten foods take effect before eitr is read.
        Engine.Run(0.1f);
        // The tolerance of 1 absorbs small regeneration or rounding. A change to a food or to the
        // charm fails here, in setup, rather than later inside a cast.
        Assert.Equal(240f, me.GetEitr(), 1f);
        return me;
    }

    /// <summary>
    /// Destroyed (Unity-null) and dead characters are skipped, and clones are matched by their
    /// prefab name. A recalled companion therefore stops counting as soon as it is gone or dead.
    /// </summary>
    private static List<Character> All(string prefab) =>
        Character.GetAllCharacters().Where(c => c && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

    /// <summary>
    /// Assert.Single fails on zero and on two or more, so every use also checks that exactly one
    /// such companion exists.
    /// </summary>
    private static Character One(string prefab) => Assert.Single(All(prefab));
    /// <summary>
    /// Reads the ZDO long whose key is built from `key`. For "Kvastur" this is the same field that
    /// RecallTakesOnlyOnesOwn writes by hand for a stranger.
    /// </summary>
    private static long Owner(Character c, string key) => c.GetComponent<ZNetView>().GetZDO().GetLong("BELROLIA_Rootbound" + key + "Owner");
    /// <summary>
    /// The token is compared after localizing. Reset clears m_shown, so only messages shown during
    /// the current test count.
    /// </summary>
    private static bool Shown(string token) => MessageHud.instance.m_shown.Contains(Localization.instance.Localize(token));
    private static float Distance(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);

    private static List<string> Offered()
    {
        // The witch is read while she exists and destroyed at once, so the offer reflects the
        // player's gear and inventory at that moment and she does not linger into later checks.
        var witch = Play.Spawn<Trader>("BogWitch", new Vector3(3f, 0f, 3f));
        var names = witch.GetAvailableItems().Select(item => item.m_prefab.name).ToList();
        Object.DestroyImmediate(witch.gameObject);
        return names;
    }

    /// <summary>
    /// Spawns the Galdr table two metres to the side. Callers attach it with SetCraftingStation and
    /// destroy it themselves.
    /// </summary>
    private static CraftingStation Table() => Play.Spawn<CraftingStation>("piece_magetable", new Vector3(2f, 0f, 0f));

    private static List<Recipe> Recipes()
    {
        var list = new List<Recipe>();
        // The list is filled by reference with what the local player can craft now, so it changes
        // with the attached station and the items carried.
        Play.Me.GetAvailableRecipes(ref list);
        return list;
    }

    private static ItemDrop.ItemData Craft(string recipeName, params (string Item, int Amount)[] bill)
    {
        // Each tuple adds `amount` of its item in one stack at quality 1. The recipe is then
        // picked by exact name, and Single throws if it is unavailable or listed twice.
        foreach (var (item, amount) in bill) Play.Give(item, 1, amount);
        return Play.Me.Craft(Recipes().Single(r => r.name == recipeName));
    }

    private static void Companion(Character c, Player owner, string key, int level, float health)
    {
        // Expected max health is passed already scaled by level, for example 1600 × 3 = 4800 for
        // the level-3 abomination. The follow target must be the owner's own GameObject.
        Assert.Equal(owner.GetPlayerID(), Owner(c, key));
        Assert.Equal(level, c.GetLevel());
        Assert.Equal(health, c.GetMaxHealth());
        Assert.True(c.IsTamed());
        Assert.False(c.m_boss);
        Assert.Same(owner.gameObject, c.GetComponent<MonsterAI>().GetFollowTarget());
    }

    [Fact]
    public void J17_BogWitchSellsTheKvasturScroll_OneOwnedKvasturComes_SecondCastRefunds_SecondaryRecalls()
    {
        var me = Caster();
        // Caster wears the full set and does not yet carry the scroll, which is the row of the
        // offer theory that lists only the Kvastur scroll.
        Assert.Contains("RootboundKvasturScroll", Offered());
        Play.Wear("RootboundKvasturScroll");
        // One press casts and then runs the world half a second, which is long enough for the
        // summon to exist and its message to be recorded.
        Play.Press("Attack");
        var kvastur = One("RootboundKvasturCompanion");
        Companion(kvastur, me, "Kvastur", 1, 200f);
        Assert.True(Shown("$msg_rootbound_kvastur_summoned"));

        // Eitr is sampled after the first cast, so the refused second cast can be checked as free
        // within half a point of regeneration.
        float eitr = me.GetEitr();
        Play.Press("Attack");
        Assert.Single(All("RootboundKvasturCompanion"));
        Assert.Equal(eitr, me.GetEitr(), 0.5f);
        Assert.True(Shown("$msg_rootbound_kvastur_already_present"));

        Play.Press("SecondaryAttack");
        Assert.Empty(All("RootboundKvasturCompanion"));
        Assert.True(Shown("$msg_rootbound_kvastur_recalled"));
    }

    [Fact]
    public void J18_GaldrCharter_HandCraftsReclamation_SummonsTheStrengthenedAbomination_WhichHoldsAndRegenerates()
    {
        var me = Caster();
        // The scroll is carried, not worn. With the full set, carrying it is what makes the witch
        // offer the Charter instead of the scroll.
        Play.Give("RootboundKvasturScroll");
        Assert.Contains("RootboundGaldrCharter", Offered());
        Play.Wear("RootboundGaldrCharter");
        // The recipe is crafted with no station attached. It must turn the one raw meat into sap
        // and consume the meat, as the zero count confirms.
        var sap = Craft("Recipe_RootboundReclaimToSap_RawMeat", ("RawMeat", 1));
        Assert.Equal("Sap", sap.m_dropPrefab.name);
        Assert.Equal(0, me.GetInventory().CountItems("$item_rawmeat"));

        Play.Press("Attack");
        var abomination = One("RootboundCharterAbominationCompanion");
        // Level 3 with 1600 × 3 = 4800 max health is the strengthened form named in the test.
        Companion(abomination, me, "Abomination", 3, 1600f * 3);
        Assert.Equal(Character.Faction.PlayerSpawned, abomination.m_faction);

        // Health is read back after the hit rather than assumed, so resistances do not matter. A
        // gain of 20 to 40 over the next 2 s means about 10 to 20 per second.
        abomination.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 1000f } });
        float wounded = abomination.GetHealth();
        Engine.Run(2f);
        Assert.InRange(abomination.GetHealth() - wounded, 20f, 40f);

        // Three seconds walking backward and three more standing let the follower settle. The 13
        // to 15 m window is the follow boundary these tests expect companions to keep.
        Play.Hold("Backward", 3f);
        Engine.Run(3f);
        Assert.InRange(Distance(abomination, me), 13f, 15f);

        Play.Press("SecondaryAttack");
        Assert.Empty(All("RootboundCharterAbominationCompanion"));
        Assert.True(Shown("$msg_rootbound_abomination_recalled"));
    }

    [Fact]
    public void J19_TheOwnerRidesTheLivingYoke_SteersItAndStrikesWithItsArms()
    {
        var me = Caster();
        Play.Wear("RootboundGaldrCharter");
        Play.Press("Attack");
        var abomination = One("RootboundCharterAbominationCompanion");
        // Walking forward brings the player within reach, so the hover text names the Living Yoke
        // before Use is pressed.
        Play.Hold("Forward", 3f);
        Assert.Contains(Localization.instance.Localize("$piece_rootbound_living_yoke"), me.GetComponent<PlayerController>().m_hoverText);
        // Mounting is checked from both sides: the player must be attached and the Tameable must
        // report a rider.
        Play.Press("Use");
        Assert.True(me.IsAttached());
        Assert.True(abomination.GetComponent<Tameable>().HaveRider());

        var start = abomination.transform.position;
        // One second of Forward while mounted must carry the abomination 2 to 6 m. The rider's z
        // must stay within 1 m of the mount's, so the player travels with it.
        Play.Hold("Forward", 1f);
        Assert.InRange(Vector3.Distance(start, abomination.transform.position), 2f, 6f);
        Assert.Equal(abomination.transform.position.z, me.transform.position.z, 1f);

        // The lox stands 2.5 m along the mount's facing. Any health it loses proves the mounted
        // Attack struck with the arms.
        var lox = Play.Spawn<Character>("Lox", abomination.transform.position + abomination.transform.forward * 2.5f);
        Play.Press("Attack");
        Assert.True(lox.GetHealth() < lox.GetMaxHealth());
    }

    [Fact]
    public void J20_ModerSigilFromTheCharter_SummonsANonBossModer_SecondaryRecalls()
    {
        var me = Caster();
        Play.Give("RootboundGaldrCharter");
        // The sigil is crafted by hand from three trophies while the Charter is carried. It is
        // equipped directly because Craft already placed it in the inventory.
        var sigil = Craft("Recipe_RootboundModerSigil", ("TrophyCultist_Hildir", 1), ("TrophySkeletonHildir", 1), ("TrophyGoblinBruteBrosShaman", 1));
        Assert.True(me.EquipItem(sigil));
        Play.Press("Attack");
        var moder = One("RootboundModerCompanion");
        Companion(moder, me, "Moder", 1, 1800f);
        // Full current health shows it spawns unhurt. The PlayerSpawned faction, together with the
        // boss flag checked in Companion, marks it as a non-boss ally.
        Assert.Equal(1800f, moder.GetHealth());
        Assert.Equal(Character.Faction.PlayerSpawned, moder.m_faction);

        Play.Press("SecondaryAttack");
        Assert.Empty(All("RootboundModerCompanion"));
        Assert.True(Shown("$msg_rootbound_moder_recalled"));
    }

    [Fact]
    public void J21_WarbandScroll_TenLevelThreeGreydwarfsPerCast_SecondaryReturnsTenWithinFiftyMetres()
    {
        Caster();
        // The stray is an ordinary Greydwarf 60 m behind the player: another prefab, and beyond
        // the 50 m in the test name. The recall must leave it alive.
        var stray = Play.Spawn<Character>("Greydwarf", new Vector3(0f, 0f, -60f));
        Play.Wear("RootboundGreydwarfWarbandScroll");
        // Each cast gets 3 s so the whole volley of ten has spawned before counting. The second
        // cast adds ten rather than replacing them, giving 20.
        Play.Press("Attack", 3f);
        var warband = All("RootboundWarbandGreydwarf");
        Assert.Equal(10, warband.Count);
        Assert.All(warband, g => Assert.Equal(3, g.GetLevel()));
        Play.Press("Attack", 3f);
        Assert.Equal(20, All("RootboundWarbandGreydwarf").Count);

        // One recall removes ten of the twenty. Which band it takes is not checked.
        Play.Press("SecondaryAttack");
        Assert.Equal(10, All("RootboundWarbandGreydwarf").Count);
        Assert.True(stray && !stray.IsDead());
        Assert.True(Shown("$msg_rootbound_greydwarf_warband_recalled"));
    }

    [Fact]
    public void J22_GjallAerostat_HalfScale_RiddenAtFlightSpeed_RisesAndFiresOnCommand_Recalled()
    {
        var me = Caster();
        Play.Wear("RootboundGjallAerostatScroll");
        Play.Press("Attack");
        var gjall = One("RootboundGjallAerostatCompanion");
        Companion(gjall, me, "Gjall", 1, 3000f);
        // Scale is compared with the vanilla Gjall prefab's own, so half scale holds whatever that
        // scale is. A prefab scale of 1 expects 0.5.
        Assert.Equal(0.5f * ZNetScene.instance.GetPrefab("Gjall").transform.localScale.x, gjall.transform.localScale.x);

        // After walking 2.5 s toward the Gjall, the player looks straight up before Use, so the
        // interaction is aimed above the player.
        Play.Hold("Forward", 2.5f);
        me.SetLookDir(Vector3.up);
        Play.Press("Use");
        Assert.True(gjall.GetComponent<Tameable>().HaveRider());
        me.SetLookDir(Vector3.forward);
        var start = gjall.transform.position;
        Play.Hold("Forward", 2f);
        // Two seconds of Forward while riding must cover 6.5 to 7.5 m along z, about 3.25 to 3.75
        // m/s, which is the flight speed in the test name.
        Assert.InRange((gjall.transform.position - start).z, 6.5f, 7.5f);
        start = gjall.transform.position;
        // Holding Use while mounted must lift the Gjall more than 2 m in one second without
        // dismounting the rider.
        Play.Hold("Use", 1f);
        Assert.True(gjall.transform.position.y - start.y > 2f);
        Assert.True(me.IsAttached());

        // The lox stands on the ground 5 m past the Gjall along z. The look direction runs from
        // the rider's eye to the lox's centre, so the shot is aimed down at it.
        var lox = Play.Spawn<Character>("Lox", new Vector3(0f, 0f, gjall.transform.position.z + 5f));
        me.SetLookDir(lox.GetCenterPoint() - me.GetEyePoint());
        Play.Press("Attack", 1f);
        Assert.True(lox.GetHealth() < lox.GetMaxHealth());

        Play.Press("Jump");
        Play.Press("SecondaryAttack");
        Assert.Empty(All("RootboundGjallAerostatCompanion"));
    }

    [Fact]
    public void J23_MorgenScroll_OneLevelThreeOwnedMorgenHoldsNear_SecondaryRecalls()
    {
        var me = Caster();
        Play.Wear("RootboundMorgenScroll");
        // Two seconds after the cast the Morgen must already stand inside the same 13 to 15 m
        // follow band as the other companions.
        Play.Press("Attack", 2f);
        var morgen = One("RootboundMorgenCompanion");
        // Level 3 gives 2500 × 3 = 7500 max health.
        Companion(morgen, me, "Morgen", 3, 2500f * 3);
        Assert.InRange(Distance(morgen, me), 13f, 15f);
        Play.Press("SecondaryAttack");
        Assert.Empty(All("RootboundMorgenCompanion"));
        Assert.True(Shown("$msg_rootbound_morgen_recalled"));
    }

    [Fact]
    public void J24_SpiritCallerAnimals_KeepTheFollowBoundary_AndAnswerTheOwnersRecall()
    {
        var me = Caster();
        Play.Wear("StaffSpiritCaller");
        Play.Press("Attack");
        // The vanilla Spirit Caller summon is found by the _spiritcaller part of its object name
        // rather than by prefab. The caster must still be recorded under the SpiritCaller owner
        // key.
        var spirit = Assert.Single(Character.GetAllCharacters(), c => c.name.Contains("_spiritcaller"));
        Assert.Equal(me.GetPlayerID(), Owner(spirit, "SpiritCaller"));
        Play.Hold("Backward", 4f);
        Engine.Run(3f);
        Assert.InRange(Distance(spirit, me), 13f, 15f);
        Play.Press("SecondaryAttack");
        // Unity's overloaded == makes a destroyed object equal null, so this checks that the
        // spirit was removed, not merely killed.
        Assert.True(spirit == null);
        Assert.True(Shown("$msg_rootbound_spirit_caller_recalled"));
    }

    [Fact]
    public void J25_SoulCallerCraftedAtTheGaldrTable_BindsAnArmedSoulWarrior_UpToItsQuality_Recalled()
    {
        var me = Caster();
        var table = Table();
        // The table is attached only for the craft, which needs the station. The zero Norn thread
        // count then shows that all 20 were consumed.
        me.SetCraftingStation(table);
        var caller = Craft("Recipe_SoulCaller", ("StaffSpiritCaller", 1), ("NornThread", 20), ("Eitr", 50));
        Object.DestroyImmediate(table.gameObject);
        Assert.Equal(0, me.GetInventory().CountItems("$item_nornthread"));
        Assert.True(me.EquipItem(caller));
        Play.Press("Attack");
        // The cast must yield a Humanoid holding an iron axe, owned under the same SpiritCaller
        // key the vanilla summons use.
        var warrior = (Humanoid)One("RootboundSoulWarrior");
        Assert.Equal(me.GetPlayerID(), Owner(warrior, "SpiritCaller"));
        Assert.Equal(Character.Faction.PlayerSpawned, warrior.m_faction);
        Assert.Equal("AxeIron", warrior.GetCurrentWeapon().m_dropPrefab.name);
        Assert.True(Shown("$msg_rootbound_soul_warrior_summoned"));

        // With the crafted caller already bound to one warrior, a second press must add none and
        // show the cap message.
        Play.Press("Attack");
        Assert.Single(All("RootboundSoulWarrior"));
        Assert.True(Shown("$msg_rootbound_soul_caller_cap"));
        Play.Press("SecondaryAttack");
        Assert.Empty(All("RootboundSoulWarrior"));
    }

    [Fact]
    public void J26_NorthernVengeanceSecondary_CastsTheProtectionBubble_LeavingTheStaffAsItWas()
    {
        var me = Caster();
        var staff = Play.Wear("StaffFrostOrbs");
        Play.Press("SecondaryAttack");
        // Staff_shield is looked up by the stable hash of its name, which is the key
        // HaveStatusEffect takes.
        Assert.True(me.GetSEMan().HaveStatusEffect("Staff_shield".GetStableHashCode()));
        // The staff's shared attack effect must still be null after the cast, so casting the
        // bubble does not leave it attached to the Frost Orbs staff data.
        Assert.Null(staff.m_shared.m_attackStatusEffect);
    }

    [Theory]
    [InlineData("RootboundGaldrCharter", "RootboundCharterAbominationCompanion", "abomination")]
    [InlineData("RootboundModerSigil", "RootboundModerCompanion", "moder")]
    [InlineData("RootboundGjallAerostatScroll", "RootboundGjallAerostatCompanion", "gjall")]
    [InlineData("RootboundMorgenScroll", "RootboundMorgenCompanion", "morgen")]
    public void NoSecondCompanionWhileOneLives_TheSecondCastIsRefunded(string item, string companion, string token)
    {
        var me = Caster();
        // Blood Magic is set to 100 so the outcome does not depend on levels left by earlier
        // tests. Reset never touches skills and the same player serves every test, hence the
        // restore in finally.
        var blood = me.GetSkills().GetSkill(Skills.SkillType.BloodMagic);
        float level = blood.m_level;
        blood.m_level = 100f;
        try
        {
            Play.Wear(item);
            Play.Press("Attack");
            float eitr = me.GetEitr();
            Play.Press("Attack");
            Assert.Single(All(companion));
            Assert.Equal(eitr, me.GetEitr(), 0.5f);
            // The token comes from the row's last value. For example, "moder" gives
            // $msg_rootbound_moder_already_present.
            Assert.True(Shown("$msg_rootbound_" + token + "_already_present"));
        }
        finally { blood.m_level = level; }
    }

    [Fact]
    public void RecallTakesOnlyOnesOwn_AStrangersKvasturStays()
    {
        var me = Caster();
        // With local false, World.SpawnPlayer gives the stranger a ZDO owned by a new remote id
        // and leaves Player.m_localPlayer on the caster.
        var stranger = World.SpawnPlayer(new Vector3(4f, 0f, 0f), local: false);
        var theirs = World.Spawn("RootboundKvasturCompanion", new Vector3(4f, 0f, 3f)).GetComponent<Character>();
        // The stranger's Kvastur is marked by hand with the stranger's player id, on the same
        // field a cast sets for its owner.
        theirs.GetComponent<ZNetView>().GetZDO().Set("BELROLIA_RootboundKvasturOwner", stranger.GetPlayerID());
        Play.Wear("RootboundKvasturScroll");
        // With only the stranger's Kvastur present, a recall must do nothing, so no recalled
        // message may appear.
        Play.Press("SecondaryAttack");
        Assert.False(Shown("$msg_rootbound_kvastur_recalled"));

        Play.Press("Attack");
        // The cast succeeds even though a Kvastur already lives, because the stranger's does not
        // count as the caster's own for the one-companion rule.
        Assert.Equal(2, All("RootboundKvasturCompanion").Count);
        Play.Press("SecondaryAttack");
        // Same checks that the survivor is the stranger's very object, not some other Kvastur.
        Assert.Same(theirs, One("RootboundKvasturCompanion"));
    }

    /// <summary>
    /// Row by row: without the full set nothing is offered, even with the scroll; the full set
    /// alone brings the Kvastur scroll; carrying the scroll swaps it for the Charter; carrying the
    /// Charter too ends all Rootbound offers.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, "")]
    [InlineData(true, false, false, "RootboundKvasturScroll")]
    [InlineData(true, true, false, "RootboundGaldrCharter")]
    [InlineData(true, true, true, "")]
    public void TheCharterIsOfferedOnlyAfterKvasturRecognition_AndOnlyToAFullSetWearer(bool fullSet, bool scroll, bool charter, string expected)
    {
        Fresh();
        // Quality 1 is enough for the offer; only Caster needs quality 4, for its eitr.
        if (fullSet) Play.WearFullSet(1);
        if (scroll) Play.Give("RootboundKvasturScroll");
        if (charter) Play.Give("RootboundGaldrCharter");
        // Only Rootbound names are compared, so the witch's other wares do not affect the result.
        var ours = Offered().Where(name => name.StartsWith("Rootbound")).ToList();
        Assert.Equal(expected, string.Join(",", ours));
    }

    [Fact]
    public void HandRecipesOnlyWithTheCharterAndWithoutAStation_AtTheTablesCost()
    {
        var me = Fresh();
        // A local function, so each check re-reads the recipes available at that moment. Both the
        // hand Galdr and the reclaim-to-sap recipes count.
        bool Hand() => Recipes().Any(r => r.name.StartsWith("Recipe_RootboundHandGaldr_") || r.name.StartsWith("Recipe_RootboundReclaimToSap_"));
        Assert.False(Hand());
        Play.Give("RootboundGaldrCharter");
        var station = Table();
        me.SetCraftingStation(station);
        // While a station is attached the hand recipes must be hidden, even though the Charter is
        // carried. They return only once the station is destroyed.
        Assert.False(Hand());
        Object.DestroyImmediate(station.gameObject);
        Assert.True(Hand());

        // The hand copy is named by prefixing the table recipe's name. Its quality-1 amounts must
        // equal the table recipe's, resource for resource and in the same order.
        var hand = Recipes().Single(r => r.name.StartsWith("Recipe_RootboundHandGaldr_Recipe_SoulCaller"));
        var table = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_SoulCaller");
        Assert.Equal(table.m_resources.Select(r => r.GetAmount(1)), hand.m_resources.Select(r => r.GetAmount(1)));
    }

    /// <summary>
    /// With 0.45 the blow is scaled to 0.45. A multiplier of 3 is capped at 1, so the Moder never
    /// deals more than the unscaled projectile.
    /// </summary>
    [Theory]
    [InlineData(0.45f, 0.45f)]
    [InlineData(3f, 1f)]
    public void TheModersDamageIsScaledByItsMultiplier_NeverAboveItsOwn(float multiplier, float scale)
    {
        // The setting is global plugin state, so its old value is saved and restored in finally.
        var setting = RootboundWitchPlugin.ModerCompanionDamageMultiplier;
        float old = setting.Value;
        setting.Value = multiplier;
        try
        {
            Caster();
            Play.Wear("RootboundModerSigil");
            Play.Press("Attack");
            var moder = One("RootboundModerCompanion");
            var lox = Play.Spawn<Character>("Lox", new Vector3(moder.transform.position.x, 0f, moder.transform.position.z + 8f));
            // Up to 200 frames are ticked, stopping at the first health loss, so only that first
            // blow is measured.
            for (int i = 0; i < 200 && lox.GetHealth() == lox.GetMaxHealth(); i++) Engine.Tick();
            // The expected loss is the ice projectile prefab's total damage times the row's scale.
            // With a total of 100, the 0.45 row expects 45 and the 3 row expects 100, within 0.01
            // and with no room for resistances on the lox.
            float full = ZNetScene.instance.GetPrefab("dragon_ice_projectile").GetComponent<Projectile>().m_damage.GetTotalDamage();
            Assert.Equal(full * scale, lox.GetMaxHealth() - lox.GetHealth(), 0.01f);
        }
        finally { setting.Value = old; }
    }

    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    public void TheSoulCallerBindsAtMostItsQuality(int quality)
    {
        var me = Caster();
        var blood = me.GetSkills().GetSkill(Skills.SkillType.BloodMagic);
        float level = blood.m_level;
        blood.m_level = 100f;
        try
        {
            // The caller is worn at the row's quality and pressed quality + 1 times, for example 3
            // casts at quality 2. The last press must hit the cap and leave exactly `quality`
            // warriors.
            Play.Wear("SoulCaller", quality);
            for (int cast = 0; cast <= quality; cast++) Play.Press("Attack");
            Assert.Equal(quality, All("RootboundSoulWarrior").Count);
            Assert.True(Shown("$msg_rootbound_soul_caller_cap"));
        }
        finally { blood.m_level = level; }
    }

    [Fact]
    public void AStrangerCannotRideTheLivingYoke()
    {
        Caster();
        Play.Wear("RootboundGaldrCharter");
        Play.Press("Attack");
        var abomination = One("RootboundCharterAbominationCompanion");
        var stranger = World.SpawnPlayer(abomination.transform.position + Vector3.back * 2f, local: false);
        // The stranger, a remote player, interacts directly. The refusal is checked three ways:
        // the stranger is not attached, the mount has no rider, and the stranger has no doodad
        // controller.
        stranger.Interact(abomination.gameObject, false, false);
        Assert.False(stranger.IsAttached());
        Assert.False(abomination.GetComponent<Tameable>().HaveRider());
        Assert.Null(stranger.GetDoodadController());
    }
}
