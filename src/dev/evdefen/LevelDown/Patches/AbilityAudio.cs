/*
 * Plays short local sound cues for abilities from a pool of eight reusable AudioSources kept on
 * one object that survives scene loads. Init must run first: it loads one clip per cue, either
 * decoded from an embedded WAV resource or synthesised by CreateClip when that resource is absent,
 * ambiguous or invalid. It then builds the voices. Play drops cues that are out of range or that
 * arrive when every voice is busy, and it tracks when each voice frees up in unscaled time. Clear
 * and OnDestroy reset that state.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace dev.evdefen.LevelDown.Patches;

/// <summary>Local one-shot/announcer cues only.</summary>
public class AbilityAudio : MonoBehaviour
{
    /// <summary>
    /// Size of the voice pool, so at most eight cues overlap; a cue that arrives while all eight
    /// are busy is silently dropped.
    /// </summary>
    private const int VoiceCount = 8;
    private const float ThrowGain = 0.22f, LandingGain = 0.22f, DevourGain = 0.22f;
    private const float ReviveGain = 0.22f, LevelReadyGain = 0.12f;
    private const float CritEndureGain = 0.22f, CritGiftGain = 0.22f, DoubleJumpGain = 0.22f;
    public const float TripleJumpPitch = 1.18f;
    /// <summary>
    /// Byte limit on an embedded WAV, checked on the stream and again in DecodeWave; it also keeps
    /// the int cast of the stream length in range.
    /// </summary>
    private const int MaxWaveBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Longest allowed cue in seconds; DecodeWave rejects a clip with more frames than sample rate
    /// times this value.
    /// </summary>
    private const int MaxCueSeconds = 10;
    private readonly AudioSource[] _voices = new AudioSource[VoiceCount];
    /// <summary>
    /// Per voice, the unscaled time at which that voice may be reused; zero, set initially and by
    /// Clear, marks it free.
    /// </summary>
    private readonly float[] _availableAt = new float[VoiceCount];
    /// <summary>
    /// Clips indexed by (int)cue, filled by Init for indices 0 to 7.
    /// </summary>
    private readonly AudioClip[] _clips = new AudioClip[8];
    /// <summary>
    /// Null before Init and again after OnDestroy, which turns Play and Clear into no-ops.
    /// </summary>
    private static AbilityAudio _instance;

    public static void Init()
    {
        // Repeated calls are ignored, so clips and voices are built once per live instance.
        if (_instance != null) return;
        var holder = new GameObject("LevelDown cosmetic audio");
        UnityEngine.Object.DontDestroyOnLoad(holder);
        _instance = holder.AddComponent<AbilityAudio>();
        // Every slot receives a clip, because LoadClip falls back to a procedural clip instead of
        // returning null.
        for (int i = 0; i < _instance._clips.Length; i++) _instance._clips[i] = LoadClip((AbilityCue)i);
        for (int i = 0; i < VoiceCount; i++)
        {
            var child = new GameObject("One-shot");
            child.transform.SetParent(holder.transform, false);
            var voice = child.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.loop = false;
            // No Doppler shift, and a linear fade from 1 to 12 units, the same 12-unit range
            // beyond which Play skips positional cues.
            voice.dopplerLevel = 0f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = 1f;
            voice.maxDistance = 12f;
            voice.priority = 180;
            _instance._voices[i] = voice;
        }
    }

    public static void Play(AbilityCue cue, Vector3 position, float pitch = 1f)
    {
        // Pitch is validated before the instance check, so a pitch outside 0.1 to 3 throws even
        // before Init.
        if (float.IsNaN(pitch) || float.IsInfinity(pitch) || pitch < .1f || pitch > 3f)
            throw new ArgumentOutOfRangeException(nameof(pitch));
        if (_instance == null) return;
        var start = StartOfRound.Instance;
        var player = start != null ? start.localPlayerController : null;
        var listener = start != null ? start.audioListener : null;
        // LevelReady is the only global cue: it skips the distance check and plays in 2D through
        // the HUD UI mixer group. Every other cue plays in 3D through the local player's movement
        // mixer group.
        bool global = cue == AbilityCue.LevelReady;
        // Nothing plays without a local player, and a positional cue is skipped when there is no
        // listener or it is more than 12 units away.
        if (player == null || (!global && (listener == null || Vector3.Distance(listener.transform.position, position) > 12f))) return;
        for (int i = 0; i < VoiceCount; i++)
        {
            // Scans for the first voice whose busy time has passed; the first free voice wins, and
            // the loop returns after one playback.
            if (_instance._availableAt[i] > Time.unscaledTime) continue;
            var voice = _instance._voices[i];
            voice.transform.position = position;
            voice.spatialBlend = global ? 0f : 1f;
            voice.volume = Gain(cue);
            voice.pitch = pitch;
            voice.outputAudioMixerGroup = global ? HUDManager.Instance?.UIAudio?.outputAudioMixerGroup : player.movementAudio?.outputAudioMixerGroup;
            voice.clip = _instance._clips[(int)cue];
            voice.Play();
            // Busy time is the clip length divided by pitch, plus 50 ms. For example, a 0.28 s
            // clip at TripleJumpPitch 1.18 holds its voice for 0.28 / 1.18 + 0.05 ≈ 0.287 s.
            _instance._availableAt[i] = Time.unscaledTime + (voice.clip.length / pitch) + .05f;
            return;
        }
    }

    /// <summary>
    /// Maps each cue to its volume; a cue outside the listed eight throws.
    /// </summary>
    private static float Gain(AbilityCue cue) => cue switch
    {
        AbilityCue.Throw => ThrowGain, AbilityCue.Landing => LandingGain, AbilityCue.Devour => DevourGain,
        AbilityCue.Revive => ReviveGain, AbilityCue.LevelReady => LevelReadyGain,
        AbilityCue.CritEndure => CritEndureGain, AbilityCue.CritGift => CritGiftGain, AbilityCue.DoubleJump => DoubleJumpGain,
        _ => throw new ArgumentOutOfRangeException(nameof(cue)),
    };

    private static AudioClip LoadClip(AbilityCue cue)
    {
        var assembly = typeof(AbilityAudio).Assembly;
        // Matches any manifest name ending in this suffix, whatever prefix comes before it.
        // Exactly one match is required: zero or several matches both fall back to CreateClip.
        string suffix = $".assets.audio.{cue}.wav";
        string resource = null;
        foreach (var candidate in assembly.GetManifestResourceNames())
        {
            if (!candidate.EndsWith(suffix, StringComparison.Ordinal)) continue;
            if (resource != null)
            {
                Plugin.Logger.LogWarning($"{cue} has ambiguous embedded WAV resources; using procedural fallback.");
                return CreateClip(cue);
            }
            resource = candidate;
        }
        if (resource == null)
        {
            Plugin.Logger.LogWarning($"{cue} embedded WAV is missing; using procedural fallback.");
            return CreateClip(cue);
        }
        try
        {
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream == null) throw new InvalidDataException("Embedded resource could not be opened.");
            // Rejects streams under 12 bytes, the RIFF header size, or over 16 MiB before
            // allocating the buffer.
            if (stream.Length < 12 || stream.Length > MaxWaveBytes) throw new InvalidDataException("WAV must be between 12 bytes and 16 MiB.");
            var bytes = new byte[(int)stream.Length];
            int offset = 0;
            // Read may return fewer bytes than requested, so this loops until the buffer is full;
            // a zero read before then means the stream ended early.
            while (offset < bytes.Length)
            {
                int read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read == 0) throw new InvalidDataException("Truncated embedded WAV.");
                offset += read;
            }
            return DecodeWave(cue, bytes);
        }
        catch (InvalidDataException reason)
        {
            Plugin.Logger.LogWarning($"{cue} embedded WAV is invalid ({reason.Message}); using procedural fallback.");
        }
        catch (IOException reason)
        {
            Plugin.Logger.LogWarning($"{cue} embedded WAV could not be read ({reason.Message}); using procedural fallback.");
        }
        return CreateClip(cue);
    }

    private static AudioClip DecodeWave(AbilityCue cue, byte[] bytes)
    {
        // The RIFF size field must equal the byte count minus 8 exactly, so both trailing bytes
        // and a short file are rejected.
        if (bytes.Length < 12 || bytes.Length > MaxWaveBytes || !ChunkIs(bytes, 0, "RIFF") || !ChunkIs(bytes, 8, "WAVE") || ReadUInt32(bytes, 4) != bytes.Length - 8)
            throw new InvalidDataException("Invalid RIFF/WAVE header or declared length.");
        int formatOffset = -1, formatSize = 0, dataOffset = -1, dataSize = 0;
        // Walks the chunks after the 12-byte header. Each chunk has a 4-byte id and a
        // little-endian length, and only the first fmt and data chunks are located; any other
        // chunk is skipped.
        for (int offset = 12; offset < bytes.Length;)
        {
            if (bytes.Length - offset < 8) throw new InvalidDataException("Truncated RIFF chunk header.");
            uint chunkLengthRaw = ReadUInt32(bytes, offset + 4);
            int start = offset + 8;
            // Comparing as uint before the int cast stops a length above int.MaxValue from turning
            // negative and escaping the bounds check.
            if (chunkLengthRaw > (uint)(bytes.Length - start)) throw new InvalidDataException("RIFF chunk exceeds file bounds.");
            int chunkLength = (int)chunkLengthRaw;
            if (ChunkIs(bytes, offset, "fmt ")) { if (formatOffset >= 0) throw new InvalidDataException("Duplicate format chunk."); formatOffset = start; formatSize = chunkLength; }
            else if (ChunkIs(bytes, offset, "data")) { if (dataOffset >= 0) throw new InvalidDataException("Duplicate data chunk."); dataOffset = start; dataSize = chunkLength; }
            offset = start + chunkLength;
            // Chunks with an odd length are followed by one pad byte, which must be present.
            if ((chunkLength & 1) != 0)
            {
                if (offset == bytes.Length) throw new InvalidDataException("Missing RIFF chunk padding.");
                offset++;
            }
        }
        if (formatOffset < 0 || formatSize < 16 || dataOffset < 0 || dataSize == 0) throw new InvalidDataException("Missing or incomplete format/data chunk.");
        // A format chunk longer than 16 bytes must be at least 18 bytes, and its extension-size
        // field must equal the bytes beyond 18.
        if (formatSize != 16 && (formatSize < 18 || ReadUInt16(bytes, formatOffset + 16) != formatSize - 18)) throw new InvalidDataException("Invalid format extension length.");
        int audioFormat = ReadUInt16(bytes, formatOffset);
        int channels = ReadUInt16(bytes, formatOffset + 2);
        uint sampleRateRaw = ReadUInt32(bytes, formatOffset + 4);
        uint byteRate = ReadUInt32(bytes, formatOffset + 8);
        int blockAlign = ReadUInt16(bytes, formatOffset + 12);
        int bits = ReadUInt16(bytes, formatOffset + 14);
        // Accepts only format 1 with 16 bits or format 3 with 32 bits, one or two channels, and
        // 8000 to 192000 Hz.
        if (channels < 1 || channels > 2 || sampleRateRaw < 8000 || sampleRateRaw > 192000 || (audioFormat != 1 || bits != 16) && (audioFormat != 3 || bits != 32))
            throw new InvalidDataException("Expected mono/stereo 16-bit PCM or 32-bit IEEE float at 8-192 kHz.");
        int bitsBytes = bits / 8;
        // For stereo 16-bit at 44100 Hz, blockAlign must be 2 × 2 = 4 and byteRate must be 44100 ×
        // 4 = 176400, and the data size must be a multiple of 4.
        if (blockAlign != channels * bitsBytes || byteRate != sampleRateRaw * blockAlign || dataSize % blockAlign != 0) throw new InvalidDataException("Inconsistent WAV alignment, byte rate or sample data.");
        int frames = dataSize / blockAlign;
        // Compared as long, so the product of sample rate and seconds cannot overflow.
        if (frames > (long)sampleRateRaw * MaxCueSeconds) throw new InvalidDataException("Cue exceeds the ten-second pooled one-shot limit.");
        var samples = new float[dataSize / bitsBytes];
        for (int index = 0; index < samples.Length; index++)
        {
            int offset = dataOffset + (index * bitsBytes);
            // 16-bit samples are read as signed and divided by 32768, mapping -32768 to -1 and
            // 32767 to about 0.99997. Float samples reuse the little-endian bits directly and must
            // already lie within -1 to 1.
            float value = audioFormat == 1 ? ((short)ReadUInt16(bytes, offset)) / 32768f : FloatFromBits(ReadUInt32(bytes, offset));
            if (float.IsNaN(value) || float.IsInfinity(value) || value < -1f || value > 1f) throw new InvalidDataException("Non-finite or out-of-range normalized WAV sample.");
            samples[index] = value;
        }
        var clip = AudioClip.Create($"LevelDown {cue} (embedded)", frames, channels, (int)sampleRateRaw, false);
        // The clip is destroyed before throwing, so LoadClip's fallback does not leave it behind.
        if (!clip.SetData(samples, 0))
        {
            UnityEngine.Object.Destroy(clip);
            throw new InvalidDataException("Unity rejected decoded WAV sample data.");
        }
        return clip;
    }
    /// <summary>
    /// Compares four bytes against the first four characters of the name.
    /// </summary>
    private static bool ChunkIs(byte[] bytes, int offset, string name) => bytes[offset] == name[0] && bytes[offset + 1] == name[1] && bytes[offset + 2] == name[2] && bytes[offset + 3] == name[3];
    /// <summary>
    /// Little-endian readers; ReadUInt16 returns an int in 0 to 65535.
    /// </summary>
    private static int ReadUInt16(byte[] bytes, int offset) => bytes[offset] | (bytes[offset + 1] << 8);
    private static uint ReadUInt32(byte[] bytes, int offset) => (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
    private static float FloatFromBits(uint bits) => BitConverter.Int32BitsToSingle((int)bits);

    /// <summary>
    /// Builds a mono 22050 Hz clip: 0.5 s (11025 samples) for Revive, 0.18 s (3969) for LevelReady,
    /// and 0.28 s (6174) otherwise.
    /// </summary>
    private static AudioClip CreateClip(AbilityCue cue)
    {
        const int rate = 22050;
        float duration = cue switch { AbilityCue.Revive => .50f, AbilityCue.LevelReady => .18f, _ => .28f };
        var samples = new float[(int)(rate * duration)];
        // The seed depends only on the cue, so each cue's noise is identical on every run.
        var random = new System.Random(1701 + (int)cue);
        double filtered = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            double t = i / (double)rate, p = t / duration;
            // A linear 12 ms attack, multiplied by a (1 - p)² decay that reaches zero at the end
            // of the clip.
            double env = Math.Min(1, t / .012d) * Math.Pow(1 - p, 2);
            // A one-pole low-pass of white noise: each step moves filtered 20% of the way toward a
            // new random value in -1 to 1.
            filtered += ((random.NextDouble() * 2 - 1) - filtered) * .2;
            double value = cue switch
            {
                AbilityCue.Throw => filtered * .7,
                AbilityCue.Landing => Math.Sin(2 * Math.PI * 75 * t) * .6 + filtered * .3,
                AbilityCue.Devour => filtered * .8 + Math.Sin(2 * Math.PI * 115 * t) * .2,
                AbilityCue.Revive => (Math.Sin(2 * Math.PI * 220 * t) + Math.Sin(2 * Math.PI * 331 * t)) * .16 + filtered * .2,
                AbilityCue.CritEndure => filtered * .4 + Math.Sin(2 * Math.PI * 135 * t) * .25,
                AbilityCue.CritGift => filtered * .2 + Math.Sin(2 * Math.PI * 330 * t) * .25,
                AbilityCue.DoubleJump => filtered * .65 + Math.Sin(2 * Math.PI * 160 * t) * .15,
                _ => Math.Sin(2 * Math.PI * 440 * t) * .25 + filtered * .15,
            };
            // Revive also fades in over its first 20%, since p × 5 reaches 1 at p = 0.2.
            if (cue == AbilityCue.Revive) env *= Math.Min(1, p * 5);
            samples[i] = (float)(value * env);
        }
        var clip = AudioClip.Create($"LevelDown {cue}", samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    public static void Clear()
    {
        if (_instance == null) return;
        // Stops every voice and marks all of them free, so the next Play can use any voice at
        // once.
        for (int i = 0; i < VoiceCount; i++) { _instance._voices[i].Stop(); _instance._availableAt[i] = 0; }
    }

    /// <summary>
    /// Destroys the loaded clips and clears the singleton only when it still points here, so Init
    /// can build a fresh instance.
    /// </summary>
    private void OnDestroy() { foreach (var c in _clips) if (c != null) UnityEngine.Object.Destroy(c); if (_instance == this) _instance = null; }
}
