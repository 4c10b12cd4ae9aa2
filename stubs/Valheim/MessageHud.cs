// Stand-in for Valheim's MessageHud: keeps every message shown, localized, in m_shown (read by the host).
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// Type and icon are ignored here, unlike the game.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add(amount > 0 ? text + " x" + amount : text);
    }
}
