// Stand-in for Valheim's Game (plain: the world level and the instance).
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
    public static Game instance { get; private set; }

    private void Awake() => instance = this;
}
