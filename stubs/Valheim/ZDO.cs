// Stand-in for Valheim's ZDO, ZDOID and ZDOVars: an object's key-value store, kept locally and owned by one peer.
using System.Collections.Generic;

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public ZDOID m_uid;
    private long m_owner;

    public ZDO(long owner)
    {
        m_owner = owner;
        // The id holds only the owner, while the game's ZDOID also has a per-object ID, so every
        // ZDO this host makes gets an equal id.
        m_uid = new ZDOID(owner);
    }

    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(string name, int value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => m_values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, long value) => m_values[hash] = value;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) && v is int i ? i : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => m_values.TryGetValue(hash, out var v) && v is long l ? l : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out var v) && v is float f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
}

public readonly struct ZDOID
{
    public static readonly ZDOID None = default;
    public long UserID { get; }

    public ZDOID(long userID) => UserID = userID;
}

public static class ZDOVars
{
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}
