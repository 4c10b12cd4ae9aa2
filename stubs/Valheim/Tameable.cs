// Stand-in for Valheim's Tameable (plain: tamed state, a tamed creature told to follow or stay, riding through its saddle).
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_startsTamed, m_commandable, m_dropSaddleOnDeath, m_nameBeforeText = true;
    /// <summary>
    /// This stub stores these values but never unsummons anything, while the game's Tameable
    /// removes a summoned creature by distance and after its owner logs out.
    /// </summary>
    public float m_unsummonDistance, m_unsummonOnOwnerLogoutSeconds;
    public string m_tameText = "$hud_tamelove";
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    private Character m_character;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_startsTamed && m_character) m_character.SetTamed(true);
    }

    public bool IsTamed() => m_character && m_character.IsTamed();

    private void Tame()
    {
        if (!m_character || IsTamed()) return;
        m_character.SetTamed(true);
        if (m_monsterAI) m_monsterAI.MakeTame();
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamedone");
    }

    private bool SaddleReady() => m_saddle && m_saddle.gameObject.activeInHierarchy;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        if (!alt && SaddleReady()) return m_saddle.Interact(user, false, false);
        if (!m_commandable || !m_monsterAI) return false;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + (follow ? " $hud_tamefollow" : " $hud_tamestay"));
        return true;
    }

    public string GetHoverText()
    {
        if (!m_character) return "";
        string text = GetHoverName() + (IsTamed() ? " ( $hud_tame )" : " ( $hud_wild )");
        if (IsTamed() && (SaddleReady() || m_commandable)) text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (SaddleReady() ? "$hud_ride" : "$hud_pet");
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_character ? m_character.GetHoverName() : "";

    public bool HaveRider() => m_saddle && m_saddle.HaveValidUser();
}
