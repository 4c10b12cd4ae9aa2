// Starts the game once per test run exactly as example/ does (GameStart), and gives the tests a few shared helpers.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class GameFixture
{
    public Player Player { get; }

    public GameFixture()
    {
        Engine.Echo = false;
        // A fresh temp folder for each run, so that runs never share saved state.
        var root = Path.Combine(Path.GetTempPath(), "rootbound-witch-tests-" + Guid.NewGuid().ToString("N"));
        Player = GameStart.Start(root);
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

// The player's hands: every test acts through these, on the one world the fixture started.
public static class Play
{
    public static Player Me => Player.m_localPlayer;

    // A clean local player at the origin: nothing worn or carried, no effects or foods, full health, no other creatures.
    public static Player Reset()
    {
        var me = Me;
        // Drops any button a failed test left held.
        ZInput.m_held.Clear();
        // ToArray is used because destroying characters changes the list being walked; the same
        // goes for the inventory below.
        foreach (var character in Character.GetAllCharacters().ToArray())
            if (character != me) UnityEngine.Object.DestroyImmediate(character.gameObject);
        foreach (var item in me.GetInventory().GetAllItems().ToArray())
        {
            // Unequipped before removal so the worn item's effects go with it.
            if (me.IsItemEquiped(item)) me.UnequipItem(item, false);
            me.GetInventory().RemoveItem(item);
        }
        foreach (var se in me.GetSEMan().GetStatusEffects().ToArray()) me.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
        // m_foods, m_uniqueKeys and m_stamina are private, hence Traverse.
        HarmonyLib.Traverse.Create(me).Field("m_foods").Method("Clear").GetValue();
        HarmonyLib.Traverse.Create(me).Field("m_uniqueKeys").Method("Clear").GetValue();
        me.SetMoveDir(Vector3.zero);
        me.StopMovementXZ();
        me.transform.position = Vector3.zero;
        me.SetCraftingStation(null);
        MessageHud.instance.m_shown.Clear();
        // Lets the cleared foods and effects settle before health is refilled, so GetMaxHealth is
        // the bare value.
        Engine.Run(0.1f);
        me.SetHealth(me.GetMaxHealth());
        HarmonyLib.Traverse.Create(me).Field("m_stamina").SetValue(me.GetMaxStamina());
        return me;
    }

    public static ItemDrop.ItemData Give(string prefab, int quality = 1, int amount = 1)
    {
        var item = Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
        // The quality is set after AddItem, on the stack it returned.
        item.m_quality = quality;
        return item;
    }

    public static ItemDrop.ItemData Wear(string prefab, int quality = 1)
    {
        var item = Give(prefab, quality);
        Assert.True(Me.EquipItem(item), "could not equip " + prefab);
        return item;
    }

    public static void WearFullSet(int quality)
    {
        foreach (var piece in new[] { "RootboundMask", "RootboundHarness", "RootboundLeggings" }) Wear(piece, quality);
    }

    // Another mod's Caller set (TiaraOfAgony, ForestSinew, ForestGreaves), added through Jotunn as that mod would add it.
    public static void WearCallerSet(int quality)
    {
        foreach (var (name, donor) in new[] { ("TiaraOfAgony", "HelmetRoot"), ("ForestSinew", "ArmorRootChest"), ("ForestGreaves", "ArmorRootLegs") })
        {
            // Added only once: ObjectDB keeps the item for the rest of the run.
            if (!ObjectDB.instance.GetItemPrefab(name)) Jotunn.Managers.ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(name, donor));
            Wear(name, quality);
        }
    }

    // Holds a button for one frame, lets go, then lets the world run.
    public static void Press(string button, float seconds = 0.5f)
    {
        // Held for exactly one frame, so a single attack starts.
        ZInput.m_held.Add(button);
        Engine.Tick();
        ZInput.m_held.Remove(button);
        Engine.Run(seconds);
    }

    public static void Hold(string button, float seconds)
    {
        // Held for the whole time, unlike Press.
        ZInput.m_held.Add(button);
        Engine.Run(seconds);
        ZInput.m_held.Remove(button);
    }

    public static T Spawn<T>(string prefab, Vector3 position) where T : Component => World.Spawn(prefab, position).GetComponent<T>();
}
