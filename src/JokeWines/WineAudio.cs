using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.JokeWines;

/// <summary>
/// Sounds of joke wines: WAV files embedded as resources, decoded in memory
/// (AudioClip.Create + SetData), with no asset file or AssetBundle.
/// Playback goes through the mixer group borrowed from the game's own sfx.
/// </summary>
internal static class WineAudio
{
    private const string ResourcePrefix = "Winemaking.Sounds.";

    private static UnityEngine.Audio.AudioMixerGroup _sfx;
    private static bool _sfxSearched;
    private static readonly MethodInfo SetDataMethod = typeof(AudioClip).GetMethod("SetData",
        new[] { typeof(float[]), typeof(int) })!;
    private static readonly Dictionary<string, AudioClip> Clips = new();
    private static readonly Dictionary<string, List<string>> Sets = new();

    /// <summary>
    /// Embedded wav names with the given prefix ("jokewine/" / "debug/"): file name without
    /// .wav. Found by manifest enumeration, no list to keep in sync. Naturally ordered
    /// (jokewine 1..9). Logged once per prefix.
    /// </summary>
    public static IReadOnlyList<string> Names(string prefix)
    {
        // The cached list also holds an empty result, so a prefix with no sounds is not rescanned
        // or logged again.
        if (Sets.TryGetValue(prefix, out var cached)) return cached;
        var names = new List<string>();
        string full = ResourcePrefix + prefix;
        foreach (string resource in typeof(WineAudio).Assembly.GetManifestResourceNames())
        {
            if (resource.StartsWith(full, StringComparison.Ordinal) &&
                resource.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the text between the shared prefix and the 4-character ".wav" suffix, so
                // "Winemaking.Sounds.jokewine/a.wav" yields "jokewine/a", which is the name Get
                // and Load expect.
                names.Add(resource.Substring(ResourcePrefix.Length, resource.Length - ResourcePrefix.Length - 4));
            }
        }
        // The padded key is used only for comparing; the stored names stay unpadded.
        names.Sort((a, b) => string.CompareOrdinal(NaturalKey(a), NaturalKey(b)));
        Sets[prefix] = names;
        WinemakingPlugin.Log.LogInfo($"wine audio: {names.Count} embedded sound(s) '{prefix}*': {string.Join(", ", names)}");
        return names;
    }

    /// <summary>Pads embedded numbers so jokewine2 sorts before jokewine10 (ordinal otherwise).</summary>
    private static string NaturalKey(string name) =>
        Regex.Replace(name, @"\d+", m => m.Value.PadLeft(8, '0'));

    /// <summary>The embedded clip for playback; null in headless.</summary>
    public static AudioClip Get(string name)
    {
        if (Visuals.IsHeadless) return null;
        // A failed load stores null as well, so a missing or broken resource is tried and warned
        // about once rather than on every play.
        if (Clips.TryGetValue(name, out var cached)) return cached;
        var clip = Load(name);
        Clips[name] = clip;
        return clip;
    }

    /// <summary>
    /// The game's sfx mixer group (borrowed from a known game AudioSource), for sounds played
    /// on our own AudioSource. Null until ZNetScene is up; searched once.
    /// </summary>
    public static UnityEngine.Audio.AudioMixerGroup SfxGroup
    {
        get
        {
            // The flag is set only once ZNetScene exists, so calls made earlier return null and
            // leave the search for later. After one search a miss is not retried.
            if (!_sfxSearched && ZNetScene.instance != null)
            {
                _sfxSearched = true;
                // The first probe prefab whose AudioSource has a mixer group wins.
                foreach (string probe in new[] { "sfx_fermenter_add", "sfx_build_hammer_wood", "sfx_pickable_pick" })
                {
                    var src = ZNetScene.instance.GetPrefab(probe)?.GetComponentInChildren<AudioSource>(true);
                    if (src != null && src.outputAudioMixerGroup != null) { _sfx = src.outputAudioMixerGroup; break; }
                }
                WinemakingPlugin.Log.LogInfo($"wine audio: mixer group {(_sfx != null ? _sfx.name : "none")}");
            }
            return _sfx;
        }
    }

    /// <summary>
    /// A 3D AudioSource for the joke sounds: linear rolloff (or the given custom curve),
    /// playing through the sfx mixer group.
    /// </summary>
    public static AudioSource NewSource(GameObject host, float maxDistance, AnimationCurve rolloff = null)
    {
        var audioSource = host.AddComponent<AudioSource>();
        audioSource.playOnAwake = false;
        audioSource.loop = false;
        audioSource.spatialBlend = 1f;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.minDistance = 1.5f;
        audioSource.maxDistance = maxDistance;
        audioSource.dopplerLevel = 0f;
        // Reading SfxGroup here may trigger the one-time search; before the scene is up the source
        // plays with no mixer group.
        audioSource.outputAudioMixerGroup = SfxGroup;
        if (rolloff != null)
        {
            // Set after the linear defaults, so a custom curve overrides the mode while
            // minDistance and maxDistance stay set.
            audioSource.rolloffMode = AudioRolloffMode.Custom;
            audioSource.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rolloff);
        }
        return audioSource;
    }

    /// <summary>
    /// Volume curve through the given (distance, volume) points, with tangents estimated
    /// from neighbouring points.
    /// </summary>
    public static AnimationCurve Rolloff(Vector2[] points)
    {
        var keys = new Keyframe[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            // End keys get a flat tangent on their open side. Points need distinct x, or Slope
            // divides by zero.
            float tangentIn = i > 0 ? Slope(points[i - 1], points[i]) : 0f;
            float tangentOut = i < points.Length - 1 ? Slope(points[i], points[i + 1]) : 0f;
            keys[i] = new Keyframe(points[i].x, points[i].y, tangentIn, tangentOut);
        }
        return new AnimationCurve(keys);
    }

    /// <summary>
    /// For (0, 1) and (10, 0.5) the slope is -0.05 volume per unit of distance.
    /// </summary>
    private static float Slope(Vector2 a, Vector2 b) => (b.y - a.y) / (b.x - a.x);

    private static AudioClip Load(string name)
    {
        string resource = ResourcePrefix + name + ".wav";
        try
        {
            using var stream = typeof(WineAudio).Assembly.GetManifestResourceStream(resource);
            if (stream == null)
            {
                WinemakingPlugin.Log.LogWarning($"wine audio: resource {resource} not found");
                return null;
            }
            var bytes = new byte[stream.Length];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so reading loops until the buffer is
            // full or the stream ends.
            while (read < bytes.Length)
            {
                int n = stream.Read(bytes, read, bytes.Length - read);
                if (n <= 0) break;
                read += n;
            }
            // Decode errors from FromWav are thrown, caught below, logged, and turned into a null
            // clip.
            return FromWav(bytes, name);
        }
        catch (Exception e)
        {
            WinemakingPlugin.Log.LogWarning($"wine audio: can't load {resource}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Minimal WAV (RIFF/fmt/data) decoder: 16-bit PCM → AudioClip.Create + SetData[float].
    /// </summary>
    internal static AudioClip FromWav(byte[] b, string name)
    {
        // 44 bytes is the canonical header size: RIFF, size and WAVE, then the fmt and data chunk
        // headers.
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' ||
            b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
            throw new System.IO.InvalidDataException("not a RIFF/WAVE file");

        int channels = 0, sampleRate = 0, bits = 0, dataOffset = -1, dataSize = 0;
        int pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
            int size = BitConverter.ToInt32(b, pos + 4);
            int body = pos + 8;
            if (id == "fmt ")
            {
                int format = BitConverter.ToInt16(b, body);
                channels = BitConverter.ToInt16(b, body + 2);
                sampleRate = BitConverter.ToInt32(b, body + 4);
                // Bits per sample lives at body+14; body+8 and body+12 hold the byte rate and
                // block align, which are skipped.
                bits = BitConverter.ToInt16(b, body + 14);
                if (format != 1) throw new System.IO.InvalidDataException($"unsupported WAV format {format}");
            }
            else if (id == "data")
            {
                dataOffset = body;
                // A data size that claims more bytes than the file holds is clamped to what is
                // actually present.
                dataSize = Math.Min(size, b.Length - body);
                break;
            }
            // RIFF chunks are padded to even length, so an odd size skips one extra byte.
            pos = body + size + (size & 1);
        }
        if (dataOffset < 0 || bits != 16 || channels < 1 || sampleRate <= 0)
            throw new System.IO.InvalidDataException($"unsupported WAV: {channels} ch, {sampleRate} Hz, {bits} bit");

        int sampleCount = dataSize / 2;
        var samples = new float[sampleCount];
        // Samples are read as little-endian signed 16-bit and divided by 32768, which maps
        // -32768..32767 into [-1, 1).
        for (int i = 0; i < sampleCount; i++) samples[i] = BitConverter.ToInt16(b, dataOffset + i * 2) / 32768f;

        // Length is per channel: interleaved stereo with 1000 samples gives 500 frames.
        var clip = AudioClip.Create(name, sampleCount / channels, channels, sampleRate, false);
        // Called through the cached reflection handle for the SetData(float[], int) overload.
        SetDataMethod.Invoke(clip, new object[] { samples, 0 });
        return clip;
    }
}
