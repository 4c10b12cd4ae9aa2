// Stand-in for Valheim's ZInput: buttons the host holds down (m_held), keyboard only.
using System.Collections.Generic;

public static class ZInput
{
    public static readonly HashSet<string> m_held = new HashSet<string>();

    public static bool GetButton(string name) => m_held.Contains(name);
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}
