// Stand-in for Valheim's ZNetView: gives a live object its ZDO (owned by this peer) and calls its RPCs locally by name.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    private ZDO m_zdo;
    private bool m_destroyed;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake() => GetZDO();
    private void OnDestroy() { m_destroyed = true; m_zdo = null; }

    public ZDO GetZDO()
    {
        if (m_zdo == null && !m_destroyed && gameObject.activeInHierarchy) m_zdo = new ZDO(ZNet.GetUID());
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => GetZDO() != null && m_zdo.IsOwner();
    public void ClaimOwnership() => GetZDO()?.SetOwner(ZNet.GetUID());

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNet.GetUID(), method, parameters);

    /// <summary>
    /// targetPeerID is ignored: the handler runs at once on this host, with this host's id as
    /// sender, where the game routes the call to that peer.
    /// </summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.GetUID();
        parameters.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
