// Stand-in for Unity's Light, AudioSource and Animator (plain: they keep their values; no light, sound or animation).
using System;

namespace UnityEngine
{
    public enum LightType { Point = 2 }
    public enum LightShadows { Hard = 1 }
    public enum LightRenderMode { Auto = 0 }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, UpperChest = 54 }

    public sealed class Light : Behaviour
    {
        LightType kind = LightType.Point;
        Color tint = Color.white;
        float power = 1f, reach = 10f, bounce = 1f, strength = 1f;
        LightShadows shadowType;
        LightRenderMode mode;

        public LightType type { get => kind; set => kind = value; }
        public Color color { get => tint; set => tint = value; }
        public float intensity { get => power; set => power = value; }
        public float range { get => reach; set => reach = value; }
        public float bounceIntensity { get => bounce; set => bounce = value; }
        public LightShadows shadows { get => shadowType; set => shadowType = value; }
        public float shadowStrength { get => strength; set => strength = value; }
        public LightRenderMode renderMode { get => mode; set => mode = value; }
    }

    public sealed class AudioSource : Behaviour
    {
        bool looping, onAwake = true;

        public bool loop { get => looping; set => looping = value; }
        public bool playOnAwake { get => onAwake; set => onAwake = value; }
        /// <summary>
        /// The body is empty because nothing plays in this stub, while Unity's Stop halts the clip
        /// playing on the source.
        /// </summary>
        public void Stop() { }
    }

    public class Animator : Behaviour
    {
        public bool human; // host-only: whether this stands for a humanoid avatar (isHuman)

        public bool isHuman => human;

        // The bone is the descendant transform named like the HumanBodyBones value.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!human) return null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, humanBoneId.ToString(), StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }
}
