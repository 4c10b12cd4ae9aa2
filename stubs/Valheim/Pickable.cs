// Stand-in for Valheim's Pickable (plain: picking drops its item once; the picked state lives in the ZDO).
using UnityEngine;

public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool GetPicked() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    /// <summary>
    /// Once picked, it stays picked for good; Valheim's Pickable can grow back after its respawn
    /// time.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetPicked() || !m_nview || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        if (m_itemPrefab)
        {
            var drop = Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop) drop.m_itemData.m_stack = m_amount;
        }
        return true;
    }

    public string GetHoverName() => m_itemPrefab && m_itemPrefab.GetComponent<ItemDrop>() is ItemDrop drop ? drop.m_itemData.m_shared.m_name : "";

    public string GetHoverText() => GetPicked() ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}
