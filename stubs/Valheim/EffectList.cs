// Stand-in for Valheim's EffectList and TimedDestruction (plain: effect prefabs are instantiated and removed after their time).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            if (effect.m_scale) go.transform.localScale = go.transform.localScale * scale;
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Start() => Destroy(gameObject, m_timeout);
}
