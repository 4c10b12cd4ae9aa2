// Stand-in for Valheim's CraftingStation (plain: a named station usable within its range).
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
}
