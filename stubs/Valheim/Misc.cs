// Stand-in for small Valheim components the mod only names: ZSyncTransform, GrapplingPoint, SpawnArea, Talker, Incinerator.
using UnityEngine;

/// <summary>
/// Empty here; the game's ZSyncTransform syncs the transform over the network.
/// </summary>
public class ZSyncTransform : MonoBehaviour { }

public class GrapplingPoint : MonoBehaviour
{
    public static GrapplingPoint m_localGrappler;
}

public class SpawnArea : MonoBehaviour { }

public class Talker : MonoBehaviour { }

public class Incinerator : MonoBehaviour
{
    public GameObject m_lightingAOEs;
}
