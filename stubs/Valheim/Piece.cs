// Stand-in for Valheim's Piece with Requirement (plain: requirement amounts, comfort, registry of placed pieces).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    public enum ComfortGroup { None, Fire, Chair = 4 }

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // As the game: quality 1 (crafting) costs m_amount, an upgrade to quality q costs m_amountPerLevel * (q - 1).
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
