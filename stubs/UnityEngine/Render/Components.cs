// Stand-in for Unity's Light, AudioSource, AudioClip and Animator (plain: they keep their values; no light, sound or animation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10, UpperChest = 54 }

    public sealed class Light : Behaviour
    {
        LightType kind = LightType.Point;
        Color tint = Color.white;
        float power = 1f, reach = 10f, angle = 30f, bounce = 1f, strength = 1f;
        LightShadows shadowType;
        LightRenderMode mode;
        int mask = -1;

        public LightType type { get => kind; set => kind = value; }
        public Color color { get => tint; set => tint = value; }
        public float intensity { get => power; set => power = value; }
        public float range { get => reach; set => reach = value; }
        public float spotAngle { get => angle; set => angle = value; }
        public float bounceIntensity { get => bounce; set => bounce = value; }
        public LightShadows shadows { get => shadowType; set => shadowType = value; }
        public float shadowStrength { get => strength; set => strength = value; }
        public LightRenderMode renderMode { get => mode; set => mode = value; }
        public int cullingMask { get => mask; set => mask = value; }
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        bool looping, onAwake = true;
        float vol = 1f, pitchValue = 1f;
        AudioClip sound;
        int state; // 0 untouched (plays on awake), 1 playing, 2 stopped

        public bool loop { get => looping; set => looping = value; }
        public bool playOnAwake { get => onAwake; set => onAwake = value; }
        public float volume { get => vol; set => vol = value; }
        public float pitch { get => pitchValue; set => pitchValue = value; }
        public AudioClip clip { get => sound; set => sound = value; }
        public bool isPlaying => sound && enabled && gameObject.activeInHierarchy && (state == 1 || state == 0 && onAwake);
        public void Play() => state = 1;
        public void Stop() => state = 2;
    }

    public class Animator : Behaviour
    {
        public bool human; // host-only: whether this stands for a humanoid avatar (isHuman)
        float playSpeed = 1f;
        List<string> names = new List<string>();
        List<float> values = new List<float>();

        public bool isHuman => human;
        public float speed { get => playSpeed; set => playSpeed = value; }

        // The bone is the descendant transform named like the HumanBodyBones value.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!human) return null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, humanBoneId.ToString(), StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        public void SetTrigger(string name) => Set(name, 1f);
        public void SetBool(string name, bool value) => Set(name, value ? 1f : 0f);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetInteger(string name, int value) => Set(name, value);
        public bool GetBool(string name) => Get(name) != 0f;
        public float GetFloat(string name) => Get(name);
        public int GetInteger(string name) => (int)Get(name);

        void Set(string name, float value)
        {
            int i = names.IndexOf(name);
            if (i < 0) { names.Add(name); values.Add(value); } else values[i] = value;
        }
        float Get(string name) { int i = names.IndexOf(name); return i < 0 ? 0f : values[i]; }
    }
}
