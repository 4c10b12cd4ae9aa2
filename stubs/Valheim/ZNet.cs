// Stand-in for Valheim's ZNet: this host is the only peer (the server); remote peers are only ids.
// The network time is the server's world clock, advanced by the frames since the world booted.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_nextRemote = 1;
    private double m_netTime;

    public static long GetUID() => 1L;
    public static long NewRemoteUID() => ++s_nextRemote;
    public double GetTimeSeconds() => m_netTime;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;
}
