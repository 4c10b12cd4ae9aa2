// J11-J14 (foods, charm, wisp, overgrowth) and J27-J32 (the full-set transformation), played through the player's actions.
using System.Linq;
using BELROLIA.RootboundWitch;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class TransformationTests
{
    private static Player Me => Play.Me;
    private static bool Has(Character c, string effect) => c.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());
    private static bool Shown(string text) => MessageHud.instance.m_shown.Contains(text);
    private static int Count(string prefab) => Me.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    private static bool Eat(string prefab)
    {
        var item = Play.Give(prefab);
        return Me.ConsumeItem(Me.GetInventory(), item);
    }

    [Fact]
    public void J11_ForestFoodsFeedEitrAndTheMeadTamesTheNearestCreature()
    {
        Play.Reset();
        Assert.True(Eat("RootboundMossbread"));
        Assert.True(Eat("RootboundShortcake"));
        Engine.Run(0.1f);
        Assert.Equal(85f, Me.GetMaxEitr(), 1);
        Assert.Equal(25f + 20f, Me.GetMaxHealth(), 1);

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
        Assert.Equal(40f, Me.GetSkills().GetSkillLevel(Skills.SkillType.ElementalMagic) - Me.GetSkills().GetSkill(Skills.SkillType.ElementalMagic).m_level);
        Assert.Equal(40f, Me.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic) - Me.GetSkills().GetSkill(Skills.SkillType.BloodMagic).m_level);
        Assert.Equal(40f, Me.GetMaxEitr(), 1);

        Me.transform.position = new Vector3(0f, 30f, 0f);
        Engine.Run(8f);
        Assert.True(Me.IsOnGround());
        Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());

        Play.Press("GP");
        Assert.True(Has(Me, "GP_Eikthyr"));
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
        Assert.Equal(2, Me.GetComponent<ZNetView>().GetZDO().GetInt("BELROLIA_RootboundVisualState"));
        float health = Me.GetHealth();
        Me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_frost = 10f } });
        Assert.Equal(5f, health - Me.GetHealth(), 1);
    }
}
