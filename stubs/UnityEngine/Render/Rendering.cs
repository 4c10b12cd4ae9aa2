// Stand-in for the UnityEngine.Rendering enums the mod uses (plain values, Unity's numbers).
namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { On = 1 }
}
