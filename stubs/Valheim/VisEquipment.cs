// Stand-in for Valheim's VisEquipment (plain: the worn items' "attach"/"attach_skin" children instanced on the body, armour textures and skin colour on the body model).
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet, m_rightHand, m_leftHand;
    public Color m_skinColor = Color.white;
    private readonly ItemDrop.ItemData[] m_items = new ItemDrop.ItemData[8];
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentHelmetItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash;
    private GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>(), m_legItemInstances = new List<GameObject>(),
        m_shoulderItemInstances = new List<GameObject>(), m_utilityItemInstances = new List<GameObject>();
    private Material m_baseBodyMaterial, m_coloredMaterial;

    private void Awake() => m_baseBodyMaterial = m_bodyModel ? m_bodyModel.sharedMaterial : null;

    /// <summary>
    /// The host sets the worn items directly through this array, whereas the game's VisEquipment
    /// reads the equipped item hashes from its networked object and looks up their prefabs in the
    /// item database.
    /// </summary>
    internal void SetItems(ItemDrop.ItemData[] items) => items.CopyTo(m_items, 0);

    private void LateUpdate()
    {
        UpdateEquipmentVisuals();
        UpdateColors();
    }

    private void UpdateEquipmentVisuals()
    {
        if (Changed(ref m_currentRightItemHash, 0)) Replace(ref m_rightItemInstance, 0, m_rightHand);
        if (Changed(ref m_currentLeftItemHash, 1)) Replace(ref m_leftItemInstance, 1, m_leftHand);
        if (Changed(ref m_currentHelmetItemHash, 2)) Replace(ref m_helmetItemInstance, 2, m_helmet);
        bool body = Changed(ref m_currentChestItemHash, 3) && ReplaceSkin(m_chestItemInstances, 3);
        body |= Changed(ref m_currentLegItemHash, 4) && ReplaceSkin(m_legItemInstances, 4);
        if (Changed(ref m_currentShoulderItemHash, 5)) ReplaceSkin(m_shoulderItemInstances, 5);
        if (Changed(ref m_currentUtilityItemHash, 6)) ReplaceSkin(m_utilityItemInstances, 6);
        if (body && m_bodyModel) UpdateBodyModel();
    }

    private bool Changed(ref int hash, int slot)
    {
        var item = m_items[slot];
        int current = item != null && item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode() : 0;
        if (current == hash) return false;
        hash = current;
        return true;
    }

    private Transform Body => m_bodyModel ? m_bodyModel.transform.parent : transform;

    private void Replace(ref GameObject instance, int slot, Transform joint)
    {
        if (instance) Destroy(instance);
        var prefab = m_items[slot]?.m_dropPrefab;
        var attach = prefab ? prefab.transform.Find("attach") : null;
        instance = attach ? Attach(attach, joint ? joint : Body) : null;
    }

    private bool ReplaceSkin(List<GameObject> instances, int slot)
    {
        instances.ForEach(Destroy);
        instances.Clear();
        var prefab = m_items[slot]?.m_dropPrefab;
        if (!prefab) return true;
        foreach (Transform child in prefab.transform)
            if (child.name == "attach_skin") instances.Add(Attach(child, Body));
        var attach = instances.Count == 0 ? prefab.transform.Find("attach") : null;
        if (attach) instances.Add(Attach(attach, Body));
        return true;
    }

    private static GameObject Attach(Transform source, Transform parent)
    {
        var go = Instantiate(source.gameObject, parent, false);
        go.SetActive(true);
        return go;
    }

    private void UpdateBodyModel()
    {
        m_bodyModel.sharedMaterial = m_baseBodyMaterial;
        var material = m_bodyModel.material;
        if (!material) return;
        // This stub copies only the main chest and leg textures; the game also copies the armour's
        // bump and metal maps and handles hair and beard models.
        foreach (var (slot, property) in new[] { (3, "_ChestTex"), (4, "_LegsTex") })
        {
            var armor = m_items[slot]?.m_shared.m_armorMaterial;
            if (armor && armor.HasProperty(property)) material.SetTexture(property, armor.GetTexture(property));
        }
    }

    private void UpdateColors()
    {
        if (!m_bodyModel || !m_bodyModel.sharedMaterial || m_bodyModel.sharedMaterial == m_coloredMaterial) return;
        m_coloredMaterial = m_bodyModel.material;
        m_coloredMaterial.SetColor("_SkinColor", m_skinColor);
    }
}
