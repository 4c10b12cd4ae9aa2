// Stand-in for Unity's ParticleSystem (plain: the main/emission modules keep their values; no particles).
namespace UnityEngine
{
    /// <summary>
    /// Main and emission return fresh views onto the system's start colour, size and emission
    /// fields, so writes through them stick; Play and Stop are empty here, unlike Unity's.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystem : Component
    {
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white);
        internal float startSize = 1f;
        internal bool emitting = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Play(bool withChildren = true) { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem system) => ps = system;

            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public float startSizeMultiplier { get => ps.startSize; set => ps.startSize = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem system) => ps = system;

            public bool enabled { get => ps.emitting; set => ps.emitting = value; }
        }

        public struct MinMaxGradient
        {
            Color min, max;

            public MinMaxGradient(Color color) { min = default; max = color; }
            public MinMaxGradient(Color min, Color max) { this.min = min; this.max = max; }

            public Color colorMin { get => min; set => min = value; }
            public Color colorMax { get => max; set => max = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
