// Host-only (not Valheim API): boots the stand-in world (terrain, ZNet, MessageHud, Localization, Game, ZNetScene, ObjectDB) and spawns players and prefabs.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    // Flat ground whose top is y = 0, in the Meadows; ZNetScene then ObjectDB build the vanilla placeholders in their Awake.
    public static void Boot()
    {
        if (ObjectDB.instance) return;
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        terrain.AddComponent<Heightmap>().m_halfSize = 4000f;
        var ground = terrain.AddComponent<BoxCollider>();
        ground.size = new Vector3(8000f, 100f, 8000f);
        ground.center = new Vector3(0f, -50f, 0f);
        _ = Localization.instance;
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Game>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
    }

    // A square patch of another biome centred on `center` (smaller patches win over the terrain's Meadows).
    public static Heightmap SetBiome(Vector3 center, float halfSize, Heightmap.Biome biome)
    {
        var patch = new GameObject("Heightmap_" + biome);
        patch.transform.position = center;
        var map = patch.AddComponent<Heightmap>();
        map.m_biome = biome;
        map.m_halfSize = halfSize;
        return map;
    }

    // The local player becomes Player.m_localPlayer; another player's ZDO belongs to a remote peer.
    public static Player SpawnPlayer(Vector3 position, bool local = true)
    {
        var player = Spawn("Player", position).GetComponent<Player>();
        if (local) Player.m_localPlayer = player;
        else player.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.NewRemoteUID());
        return player;
    }

    public static GameObject Spawn(string prefabName, Vector3 position)
    {
        var prefab = ZNetScene.instance.GetPrefab(prefabName) ?? throw new ArgumentException("no prefab " + prefabName);
        return Object.Instantiate(prefab, position, Quaternion.identity);
    }
}
