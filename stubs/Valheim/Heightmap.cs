// Stand-in for Valheim's Heightmap: flat terrain patches, each a square of one biome; the smallest patch holding a point decides its biome.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 8, DeepNorth = 64, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    public float m_halfSize = 32f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap best = null;
        foreach (var map in s_heightmaps)
        {
            var c = map.transform.position;
            if (Mathf.Abs(point.x - c.x) <= map.m_halfSize && Mathf.Abs(point.z - c.z) <= map.m_halfSize && (!best || map.m_halfSize < best.m_halfSize)) best = map;
        }
        return best ? best.m_biome : Biome.None;
    }
}
