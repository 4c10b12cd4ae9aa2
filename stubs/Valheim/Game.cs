// Stand-in for Valheim's Game (plain: the world level).
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}
