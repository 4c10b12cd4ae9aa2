// The staffs, the Crookbound field and retaliation, the Fang and the staff tooltips, cast from the player's hands.
using System.Collections.Generic;
using System.Linq;
using BELROLIA.RootboundWitch;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class StaffTests
{
    /// <summary>
    /// Stable hash of the ensnare effect's name, the key HaveStatusEffect looks up.
    /// </summary>
    private static readonly int Ensnared = "SE_RootboundEnsnared".GetStableHashCode();
    public StaffTests(GameFixture game) { }

    // Fed on the three forest foods (110 eitr, 59 health) and/or wearing the charm (40 eitr), the staff in hand, looking at `aim`.
    private static Player Ready(string staff, Vector3 aim, bool fed = true, bool charm = false)
    {
        var me = Play.Reset();
        // A fixed UnityEngine.Random seed keeps spreads and projectile counts repeatable from one
        // test to the next.
        Random.InitState(7);
        // When `fed` is false the list is empty and no food is eaten. Assert.True fails the setup
        // if any food cannot be consumed.
        foreach (var food in fed ? new[] { "RootboundMossbread", "RootboundBilberryMash", "RootboundShortcake" } : new string[0])
            Assert.True(me.ConsumeItem(me.GetInventory(), Play.Give(food)));
        if (charm) Play.Wear("RootboundCharm");
        Play.Wear(staff);
        // The aim is set last, one tick after equipping, so the direction is taken from the eye
        // point as it stands with the staff in hand.
        Engine.Tick();
        me.SetLookDir(aim - me.GetEyePoint());
        return me;
    }

    // A creature that stands where it is put and does not fight back.
    private static Character Dummy(string prefab, Vector3 at)
    {
        var creature = Play.Spawn<Character>(prefab, at);
        // With MonsterAI disabled the creature neither moves nor attacks, so its position and any
        // health it loses come from the cast alone.
        creature.GetComponent<MonsterAI>().enabled = false;
        Engine.Tick();
        return creature;
    }

    // The eitr a cast of `eitr` costs at the player's current skill.
    private static float Cost(float eitr, Skills.SkillType skill = Skills.SkillType.ElementalMagic) =>
        eitr * (1f - 0.33f * Play.Me.GetSkillFactor(skill));

    // Presses the button for one frame and runs the world: what appeared (name, where) and the eitr the press took.
    private static (List<(string Name, Vector3 At)> Seen, float Paid) Cast(string button, float seconds, float dt = 0.02f)
    {
        var me = Play.Me;
        // Every root object already present is remembered, so only objects that appear during the
        // press are reported, each with the position where it was first seen.
        var known = new HashSet<GameObject>(Engine.Roots);
        var seen = new List<(string, Vector3)>();
        float eitr = me.GetEitr(), paid = 0f;
        ZInput.m_held.Add(button);
        // The loop runs seconds / dt frames, for example 2 s at 0.02 gives 100 ticks. The button
        // is down only for the first tick.
        for (int frame = 0; frame < seconds / dt; frame++)
        {
            Engine.Tick(dt);
            if (frame == 0)
            {
                ZInput.m_held.Remove(button);
                // Eitr paid is read right after the first frame, before regeneration over the rest
                // of the run can blur it.
                paid = eitr - me.GetEitr();
            }
            foreach (var root in Engine.Roots)
                if (known.Add(root)) seen.Add((root.name, root.transform.position));
        }
        return (seen, paid);
    }

    /// <summary>
    /// Instantiated objects carry Unity's (Clone) suffix, so this counts spawns of that exact
    /// prefab.
    /// </summary>
    private static int Count(List<(string Name, Vector3 At)> seen, string prefab) => seen.Count(s => s.Name == prefab + "(Clone)");
    /// <summary>
    /// Counts living field roots present now, unlike Count, which sees only what appeared during
    /// one cast.
    /// </summary>
    private static int FieldRoots() => Character.GetAllCharacters().Count(c => c.name == "CrookboundRoot_FieldRoot(Clone)" && !c.IsDead());

    [Fact]
    public void RootboundCrookCastsThreeRotRootsThatRaiseTentaroots()
    {
        Ready("RootboundCrook", new Vector3(0f, 1f, 8f));
        var greydwarf = Dummy("Greydwarf", new Vector3(0f, 0f, 8f));
        // Cost is taken before the cast because it depends on the skill factor. At factor 0.5, 40
        // eitr costs 40 × (1 − 0.33 × 0.5) = 33.4, compared to two decimals.
        float cost = Cost(40f);
        var cast = Cast("Attack", 2f);
        Assert.Equal(3, Count(cast.Seen, "RootboundCrook_DraugrRotProjectile"));
        Assert.Equal(cost, cast.Paid, 2);
        // Assert.False on a Unity object passes once it is destroyed, so the greydwarf must have
        // been killed and removed.
        Assert.False(greydwarf);
        Assert.True(Count(cast.Seen, "staff_greenroots_tentaroot") > 0);
    }

    [Fact]
    public void RootboundCrookSecondaryLoosesOneVolleyOfTwentyFiveVinesAndARootField()
    {
        var aim = new Vector3(0f, 0f, 6f);
        Ready("RootboundCrook", aim);
        float cost = Cost(40f);
        var cast = Cast("SecondaryAttack", 4f);
        Assert.Equal(25, Count(cast.Seen, "CrookboundRoot_ElderProjectile"));
        Assert.Equal(cost, cast.Paid, 2);
        // Exactly one root field visual must appear, within 0.1 m of the aim point on the ground.
        var field = Assert.Single(cast.Seen, s => s.Name == "RootboundCrook_RootFieldVisual(Clone)");
        Assert.True(Vector3.Distance(field.At, aim) < 0.1f);
    }

    [Fact]
    public void RootFieldEnsnaresAndPoisonsOnlyHostileCreaturesInItsRadius()
    {
        var crook = Ready("RootboundCrook", new Vector3(0f, 0f, 6f)).GetCurrentWeapon();
        // From the field's centre at (0, 0, 6), the inside target is about 4.1 m away and the
        // outside one 9 m. The ally is also about 4.1 m away, inside the radius but friendly.
        var inside = Dummy("Abomination", new Vector3(4f, 0f, 5f));
        var outside = Dummy("Abomination", new Vector3(9f, 0f, 6f));
        var ally = Dummy("Skeleton_Friendly", new Vector3(-4f, 0f, 5f));
        Cast("SecondaryAttack", 3f);
        Assert.True(inside.GetSEMan().HaveStatusEffect(Ensnared));
        // Only the crook's poison, scaled by the CrookSecondaryPoisonMultiplier setting, may have
        // landed on the inside target, to two decimals.
        Assert.Equal(inside.GetMaxHealth() - crook.GetDamage().m_poison * RootboundWitchPlugin.CrookSecondaryPoisonMultiplier.Value, inside.GetHealth(), 2);
        foreach (var spared in new[] { outside, ally })
        {
            Assert.False(spared.GetSEMan().HaveStatusEffect(Ensnared));
            Assert.Equal(spared.GetMaxHealth(), spared.GetHealth());
        }
        // One more second, about 4 s after the cast, must end the ensnare.
        Engine.Run(1f);
        Assert.False(inside.GetSEMan().HaveStatusEffect(Ensnared));
    }

    [Fact]
    public void CrookboundVinesReturnLifeForEachVineThatConnects()
    {
        // Not fed but wearing the charm, so the staff's eitr comes from the charm and no food adds
        // health.
        var me = Ready("CrookboundRoot", new Vector3(0f, 1f, 8f), fed: false, charm: true);
        var target = Dummy("Abomination", new Vector3(0f, 0f, 8f));
        float perVine = me.GetCurrentWeapon().GetDamage().GetTotalDamage();
        // Health of 1 makes any gain visible. The number of connecting vines is the target's loss
        // divided by one vine's damage, so three vines expect 1 + 4 × 3 = 13.
        me.SetHealth(1f);
        Cast("Attack", 0.7f);
        float hits = (target.GetMaxHealth() - target.GetHealth()) / perVine, health = me.GetHealth();
        Engine.Run(2f);
        Assert.True(hits >= 1f);
        Assert.Equal(1f + 4f * hits, health, 2);
    }

    [Fact]
    public void CrookboundFieldRootsStealLifeForTheirOwnerAndWitherAfterThirtySeconds()
    {
        var me = Ready("CrookboundRoot", new Vector3(0f, 0f, 5f), fed: false, charm: true);
        var target = Dummy("Abomination", new Vector3(0f, 0f, 5f));
        me.SetHealth(1f);
        // A single 0.02 s frame is enough for all 24 roots to appear.
        var cast = Cast("SecondaryAttack", 0.02f);
        Assert.Equal(24, Count(cast.Seen, "CrookboundRoot_FieldRoot"));
        for (int frame = 0; frame < 250 && target.GetHealth() == target.GetMaxHealth(); frame++) Engine.Tick();
        float stolen = target.GetMaxHealth() - target.GetHealth();
        Assert.True(stolen > 0f);
        // The owner gains a fifth of what the roots take: 50 stolen gives 1 + 0.2 × 50 = 11.
        Assert.Equal(1f + 0.2f * stolen, me.GetHealth(), 2);
        Time.s_time += 1000f; // the roots pass to a client whose own clock runs 1000 s ahead: they keep the world's time
        // Run in 0.1 s steps: all 24 roots must survive the first 24 s, and none may be left after
        // 6 s more.
        Engine.Run(24f, 0.1f);
        Assert.Equal(24, FieldRoots());
        Engine.Run(6f, 0.1f);
        Assert.Equal(0, FieldRoots());
    }

    [Fact]
    public void OverEncumberedFullSetAnswersAnEnemyHitWithARootFieldOncePerCooldown()
    {
        var me = Play.Reset();
        Play.WearFullSet(1);
        // Each call uses a fresh FallenWarrior with its AI off, forces one attack and removes the
        // warrior right after, so exactly one blow lands per call.
        void HitBy(float z)
        {
            var warrior = Dummy("FallenWarrior", new Vector3(0f, 0f, z));
            float health = me.GetHealth();
            Assert.True(((Humanoid)warrior).StartAttack(me, false));
            Engine.Run(0.1f);
            Assert.True(me.GetHealth() < health);
            UnityEngine.Object.DestroyImmediate(warrior.gameObject);
        }
        HitBy(1f); // not over-encumbered: no answer
        Assert.Equal(0, FieldRoots());
        // Four stacks of 50 Yggdrasil wood push the player over the carry limit, the state the
        // first, unanswered hit lacked.
        for (int i = 0; i < 4; i++) Play.Give("YggdrasilWood", 1, 50);
        Assert.True(me.IsEncumbered());
        HitBy(1f);
        Assert.Equal(24, FieldRoots());
        // A second hit, this time from behind and within the cooldown, must not add a field, so
        // the count stays at 24.
        HitBy(-1f);
        Assert.Equal(24, FieldRoots());
        // Thirty seconds let the first field wither and the cooldown lapse, so the next hit raises
        // a new field of 24.
        Engine.Run(30f, 0.1f);
        Assert.Equal(0, FieldRoots());
        HitBy(1f);
        Assert.Equal(24, FieldRoots());
    }

    [Fact]
    public void FrostedRootCallsSixModerShardsAndThrowsEightTimbers()
    {
        Ready("FrostedRoot", new Vector3(0f, 1f, 8f));
        var greydwarf = Dummy("Greydwarf", new Vector3(0f, 0f, 8f));
        var shards = Cast("Attack", 1f);
        Assert.Equal(6, Count(shards.Seen, "FrostedRoot_ModerSkyShard"));
        Assert.False(greydwarf);
        // The price is taken after the shards but before the timbers, so it reflects any skill the
        // first cast gave.
        float cost = Cost(65f);
        var timbers = Cast("SecondaryAttack", 1f);
        Assert.Equal(8, Count(timbers.Seen, "FrostedRoot_GameltrollTimberProjectile"));
        Assert.Equal(cost, timbers.Paid, 2);
    }

    [Fact]
    public void ModerShardSplashHitsOthersNearbyButNeverTheCreatureItStruck()
    {
        var staff = Ready("FrostedRoot", new Vector3(0f, 1f, 6f)).GetCurrentWeapon();
        var struck = Dummy("Morgen", new Vector3(0f, 0f, 6f));
        // The Morgen is stretched to 8 × 0.5 × 8 so all six shards strike it. The greydwarf 4.6 m
        // to the side is not hit directly and can only be reached by splash.
        struck.transform.localScale = new Vector3(8f, 0.5f, 8f);
        var bystander = Dummy("Greydwarf", new Vector3(4.6f, 0f, 6f));
        // Each shard is expected to deal the prefab's own damage plus the staff's, 6 × perShard in
        // all, with no splash added on the creature it struck.
        float perShard = ZNetScene.instance.GetPrefab("FrostedRoot_ModerSkyShard").GetComponent<Projectile>().m_damage.GetTotalDamage()
            + staff.GetDamage().GetTotalDamage();
        Cast("Attack", 1f);
        Assert.Equal(struck.GetMaxHealth() - 6f * perShard, struck.GetHealth(), 2);
        Assert.False(bystander);
    }

    [Fact]
    public void MycelialCrookPlantsARedMushroomAndALuminousOneThatGlowsForThirtySeconds()
    {
        var aim = new Vector3(0f, 0f, 5f);
        Ready("MycelialCrook", aim);
        Cast("Attack", 1f);
        Cast("SecondaryAttack", 1f);
        // Planted mushrooms are found by their clone names among all Pickables, and Single
        // requires exactly one of each.
        var red = Object.FindObjectsOfType<Pickable>().Single(p => p.name == "RootboundPlantedRedMushroom(Clone)");
        var yellow = Object.FindObjectsOfType<Pickable>().Single(p => p.name == "RootboundPlantedLuminousMushroom(Clone)");
        Assert.True(Vector3.Distance(red.transform.position, aim) < 0.1f);
        var light = yellow.GetComponentInChildren<Light>();
        Assert.True(light.enabled);
        // At 27 s the light must still be on and at 30 s off, within the 0.25 s step.
        Engine.Run(27f, 0.25f);
        Assert.True(light.enabled);
        Engine.Run(3f, 0.25f);
        Assert.False(light.enabled);
        // Pickables are not Characters, so Reset would not remove them. They are destroyed here
        // instead.
        Object.DestroyImmediate(red.gameObject);
        Object.DestroyImmediate(yellow.gameObject);
    }

    /// <summary>
    /// The primary must raise 12 to 15 fissure AOEs for 95 eitr; the secondary must call exactly 10
    /// meteors for 140 eitr. Both are counted over 8.5 s.
    /// </summary>
    [Theory]
    [InlineData("Attack", "Fader_Fissure_AOE", 12, 15, 95f)]
    [InlineData("SecondaryAttack", "projectile_meteor_fader", 10, 10, 140f)]
    public void DraconicCrookRaisesFissuresOrCallsTheMeteorShowerForItsEitr(string button, string prefab, int min, int max, float eitr)
    {
        // Fed and charmed gives 110 + 40 = 150 eitr, enough for the 140 the meteor shower costs.
        Ready("DraconicCrook", new Vector3(0f, 0f, 10f), charm: true);
        float cost = Cost(eitr);
        var cast = Cast(button, 8.5f);
        Assert.InRange(Count(cast.Seen, prefab), min, max);
        Assert.Equal(cost, cast.Paid, 2);
    }

    [Fact]
    public void CharredRootThrowsAHexenMagicBall()
    {
        var staff = Ready("TearboundTrollstav", new Vector3(0f, 1f, 8f)).GetCurrentWeapon();
        var target = Dummy("Abomination", new Vector3(0f, 0f, 8f));
        float cost = Cost(35f);
        var cast = Cast("Attack", 1.5f);
        Assert.Equal(1, Count(cast.Seen, "CharredRoot_HexenMagicBall"));
        Assert.Equal(cost, cast.Paid, 2);
        // Only the staff's own damage may land, once, as a single direct hit.
        Assert.Equal(target.GetMaxHealth() - staff.GetDamage().GetTotalDamage(), target.GetHealth(), 2);
    }

    [Fact]
    public void CharredRootSecondaryDropsAnEmptyMeteorAtTheReticle()
    {
        var reticle = new Vector3(0f, 0f, 8f);
        Ready("TearboundTrollstav", reticle);
        var enemy = Dummy("Abomination", new Vector3(1.5f, 0f, 8f));
        var ally = Dummy("Skeleton_Friendly", new Vector3(-1.5f, 0f, 8f));
        // The creature count is taken before the cast so the meteor can be shown to summon
        // nothing.
        int creatures = Character.GetAllCharacters().Count;
        float cost = Cost(65f);
        var cast = Cast("SecondaryAttack", 1f);
        var impact = Assert.Single(cast.Seen, s => s.Name == "CharredRoot_EmptyTrollMeteorImpact(Clone)");
        Assert.True(Vector3.Distance(impact.At, reticle) < 0.1f);
        Assert.Equal(cost, cast.Paid, 2);
        Assert.Equal(creatures, Character.GetAllCharacters().Count);
        // Damage comes from the impact prefab's Aoe. The enemy 1.5 m from the reticle takes it in
        // full, while the ally at the same distance takes none.
        float impactDamage = ZNetScene.instance.GetPrefab("CharredRoot_EmptyTrollMeteorImpact").GetComponent<Aoe>().m_damage.GetTotalDamage();
        Assert.Equal(enemy.GetMaxHealth() - impactDamage, enemy.GetHealth(), 2);
        Assert.Equal(ally.GetMaxHealth(), ally.GetHealth());
    }

    [Fact]
    public void CastWithTooLittleEitrIsRefusedAndCostsNothing()
    {
        var me = Play.Reset();
        // One mossbread with no charm is the setup the test expects to fall short of the
        // secondary's eitr.
        me.ConsumeItem(me.GetInventory(), Play.Give("RootboundMossbread"));
        Play.Wear("TearboundTrollstav");
        me.SetLookDir(new Vector3(0f, 0f, 8f) - me.GetEyePoint());
        var cast = Cast("SecondaryAttack", 0.5f);
        // The refusal is recognised by the game's own localized eitr-required message.
        Assert.Contains(Localization.instance.Localize("$hud_eitrrequired"), MessageHud.instance.m_shown);
        Assert.Equal(0f, cast.Paid);
        Assert.Equal(0, Count(cast.Seen, "CharredRoot_EmptyTrollMeteorImpact"));
    }

    [Fact]
    public void RootboundFangShootsRotArrowsForEitrWithoutAmmunition()
    {
        var me = Ready("RootboundFang", new Vector3(0f, 1f, 8f));
        var target = Dummy("Abomination", new Vector3(0f, 0f, 8f));
        // No ammunition is carried, so the arrow can only come from the eitr priced under the Bows
        // skill.
        Assert.DoesNotContain(me.GetInventory().GetAllItems(), i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
        float cost = Cost(35f, Skills.SkillType.Bows);
        var cast = Cast("Attack", 1f);
        Assert.Equal(1, Count(cast.Seen, "RootboundFang_RotArrow"));
        Assert.Equal(cost, cast.Paid, 2);
        Assert.Equal(target.GetMaxHealth() - 275f, target.GetHealth(), 2);
    }

    /// <summary>
    /// Each row gives the staff, the quality the tooltip is built at, and two fragments that must
    /// both appear under the ledger heading, matched as literal text including the numbers.
    /// </summary>
    [Theory]
    [InlineData("RootboundCrook", 2, "Primary: 3 root projectiles; each 20 pierce + 44 poison", "Secondary: 25 Elder vines; each 20 pierce + 44 poison, returning 4 health on connection")]
    [InlineData("FrostedRoot", 3, "Primary: 6 Moder shards; each 20 pierce + 24 frost", "Secondary: 8 Frost Troll timbers (4 x 2 bursts); each 20 pierce + 24 frost in a 5 m impact; 65 eitr")]
    [InlineData("TearboundTrollstav", 1, "Primary: Hexen magic ball; 110 fire + 110 lightning + 15 spirit; 35 eitr", "Secondary: summon-free Trollstav delivery meteor; native impact deals 50 raw + 100 chop + 100 pickaxe + 300 fire; 65 eitr")]
    [InlineData("DraconicCrook", 4, "each live AOE deals 150 fire + 110 spirit", "each impact deals 70 blunt + 150 fire in 5 m and leaves a 110 fire + 110 spirit wall; 140 eitr")]
    public void StaffTooltipCarriesItsAttackLedger(string staff, int quality, string primary, string secondary)
    {
        Play.Reset();
        // The staff is only given, not worn, so the tooltip is built from the inventory item at
        // the row's quality.
        var tooltip = Play.Give(staff, quality).GetTooltip();
        Assert.Contains("Rootbound attack ledger", tooltip);
        Assert.Contains(primary, tooltip);
        Assert.Contains(secondary, tooltip);
    }
}
