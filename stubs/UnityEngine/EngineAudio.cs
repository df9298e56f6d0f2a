// Stand-in for the Unity engine (UnityEngine namespace): audio and particles as a printing speaker and renderer, written from the plug-in's calls; not Unity's code.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();
        int samples, channels, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > _data.Length) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public bool playOnAwake = true, loop;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        double _playingUntil = -1;
        internal bool Playing => loop ? _playingUntil >= 0 : Time._unscaled < _playingUntil;
        static string Name(AudioClip c) => c != null ? c.name : "(no clip)";

        /// <summary>
        /// Nothing is heard here, unlike Unity, which plays the clip. Play only writes a console
        /// line and records, in unscaled time, when the clip would end at the current pitch, with
        /// the pitch's size held to at least 0.01. For example, a 2-second clip at pitch 0.5 counts
        /// as playing for 4 seconds, and a looping source counts as playing until Stop.
        /// </summary>
        public void Play()
        {
            if (clip == null) return;
            _playingUntil = Time._unscaled + clip.length / Math.Max(0.01f, Math.Abs(pitch));
            Console.WriteLine($"[sound] play {clip.name}");
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// Here volumeScale is ignored and nothing is heard, unlike Unity. The one-shot only writes
        /// a console line and never changes the playing state that Stop checks.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            Console.WriteLine($"[sound] one-shot {clip.name}");
        }
        public void Stop()
        {
            if (!Playing) return;
            _playingUntil = -1;
            Console.WriteLine($"[sound] stop {Name(clip)}");
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemStopAction { None }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Cone, Circle }

    public struct MinMaxCurve
    {
        public float constantMin, constantMax;
        public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public Color color;
        public Gradient gradient;
        public MinMaxGradient(Color color) { this.color = color; gradient = null; }
        public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }

    public class ParticleSystem : Component
    {
        // Modules are plain value holders; Instantiate copies them through Clone.
        public class Module : ICloneable { public bool enabled; public object Clone() => MemberwiseClone(); }
        public class MainModule : Module
        {
            public bool playOnAwake = true, loop = true;
            public ParticleSystemStopAction stopAction;
            public MinMaxCurve startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }
        public class EmissionModule : Module { public MinMaxCurve rateOverTime = 10f; }
        public class ShapeModule : Module { public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f; public Vector3 rotation; }
        public class VelocityOverLifetimeModule : Module
        {
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, orbitalOffsetX, orbitalOffsetY, orbitalOffsetZ, radial;
        }
        public class ColorOverLifetimeModule : Module { public MinMaxGradient color = Color.white; }
        public class TextureSheetAnimationModule : Module { public MinMaxCurve frameOverTime, startFrame; public int cycleCount = 1; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule { enabled = true };
        public Module collision { get; } = new Module();
        public Module trigger { get; } = new Module();
        public Module lights { get; } = new Module();
        public Module subEmitters { get; } = new Module();
        public ShapeModule shape { get; } = new ShapeModule { enabled = true };
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();

        int _particleCount;
        internal bool isPlaying;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) { ps.isPlaying = true; Console.WriteLine($"[vfx] play {ps.gameObject.name}"); }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren)) { ps.isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._particleCount = 0; }
        }
        /// <summary>
        /// No particles are simulated here, unlike Unity. Emit only adds to a count capped at
        /// main.maxParticles, a negative count adds nothing, and a console line is written.
        /// </summary>
        public void Emit(int count)
        {
            _particleCount = Math.Min(main.maxParticles, _particleCount + Math.Max(0, count));
            Console.WriteLine($"[vfx] emit {count} {gameObject.name}");
        }
        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}
