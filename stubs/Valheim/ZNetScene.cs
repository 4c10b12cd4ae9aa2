// Stand-in for Valheim's ZNetScene: the prefab registry (vanilla placeholders from vanilla-prefabs.txt, plus what mods add) and spawning.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        VanillaPrefabs.Load();
        foreach (var prefab in VanillaPrefabs.Prefabs)
            (prefab.GetComponent<ZNetView>() ? m_prefabs : m_nonNetViewPrefabs).Add(prefab);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_namedPrefabs.Clear();
        foreach (var list in new[] { m_nonNetViewPrefabs, m_prefabs })
            foreach (var prefab in list)
                if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        // In this stub, a name that is missing or whose prefab was destroyed rebuilds the registry
        // from both lists and looks again. Valheim's own GetPrefab only reads its dictionary.
        if (!m_namedPrefabs.TryGetValue(hash, out var prefab) || !prefab) UpdateRegisters();
        return m_namedPrefabs.TryGetValue(hash, out prefab) && prefab ? prefab : null;
    }

    public GameObject SpawnObject(Vector3 pos, Quaternion rot, GameObject prefab) => Instantiate(prefab, pos, rot);
}
