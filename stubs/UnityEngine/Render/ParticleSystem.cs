// Stand-in for Unity's ParticleSystem (plain: the main/emission modules keep their values and play state; no particles).
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemGradientMode { Color = 0, TwoColors = 2 }

    public sealed class ParticleSystem : Component
    {
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white);
        internal float startSize = 1f;
        internal bool emitting = true;
        int state; // 0 untouched (plays on awake), 1 playing, 2 stopped

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Play(bool withChildren = true) { foreach (ParticleSystem p in Family(withChildren)) p.state = 1; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Family(withChildren)) p.state = 2;
        }
        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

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
            ParticleSystemGradientMode m;
            Color min, max;

            public MinMaxGradient(Color color) { m = ParticleSystemGradientMode.Color; min = default; max = color; }
            public MinMaxGradient(Color min, Color max) { m = ParticleSystemGradientMode.TwoColors; this.min = min; this.max = max; }

            public Color colorMin { get => min; set => min = value; }
            public Color colorMax { get => max; set => max = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
