// Stand-in for Valheim's ZNet: this host is the only peer (the server); remote peers are only ids.
public static class ZNet
{
    private static long s_nextRemote = 1;

    public static long GetUID() => 1L;
    public static long NewRemoteUID() => ++s_nextRemote;
}
