/*
 * Plays one-shot spatial sounds for two press events, Landing and Step. Each bank is resolved
 * lazily on first use and cached in a static dictionary. That state is shared by every press: the
 * loaded clips, the last index played and the play count. Play picks a clip that avoids an
 * immediate repeat, builds a temporary AudioSource routed to the group Mixer finds, and schedules
 * that source's destruction. Headless runs neither load nor play anything.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;
using Winemaking.Core;
using Winemaking.Features.JokeWines;

namespace Winemaking.Features.Press
{
    // Press sounds: the embedded `Sounds/<file>*.wav` clips of a bank, sorted by name; when none ship, the clips of the first
    // vanilla effect in the bank's list that has any. Each bank carries its own loudness for either source.
    internal static class PressSounds
    {
        /// <summary>
        /// Resolve strips this prefix and the four-character ".wav" to get the name WineAudio.Get
        /// takes, e.g. "Winemaking.Sounds.winemaking_press_1.wav" becomes "winemaking_press_1".
        /// </summary>
        const string Root = "Winemaking.Sounds.";
        /// <summary>
        /// With linear rolloff the sound is at full volume within 2 m and fades to silence at 22 m.
        /// </summary>
        const float MinDistance = 2f, MaxDistance = 22f;
        static readonly Dictionary<Kind, Bank> Banks = new Dictionary<Kind, Bank>
        {
            [Kind.Landing] = new Bank
            {
                File = "winemaking_press",
                Vanilla = new[] { "sfx_build_hammer_wood" },
                OwnVolume = 1f,
                VanillaVolume = 0.6f,
            },
            [Kind.Step] = new Bank
            {
                File = "winemaking_heft",
                Vanilla = new[] { "sfx_build_hammer_wood" },
                OwnVolume = 1f,
                VanillaVolume = 0.6f,
            },
        };
        static AudioMixerGroup _mixer;
        /// <summary>
        /// Kept apart from the cached group, so that a search which found nothing is not repeated.
        /// </summary>
        static bool _mixerSearched;
        internal static int Played(Kind kind) => Banks[kind].Played;
        // What the bank resolved to, for the log.
        internal static string Describe(Kind kind)
        {
            // Calls Resolve, so describing a bank can trigger its loading.
            var b = Resolve(kind);
            return $"{kind}: {b.Source} ({b.Clips.Length} clips: {string.Join(", ", b.Clips.Select(c => c.name))}), volume {b.Volume}×[{b.VolumeRange.x:0.##}..{b.VolumeRange.y:0.##}]";
        }
        // Play one shot at a position from the bank: a clip not played last time, spatial, on the vanilla effects' mixer, destroyed after the clip.
        internal static void Play(Kind kind, Vector3 pos)
        {
            if (Visuals.IsHeadless)
            {
                return;
            }
            var b = Resolve(kind);
            if (b.Clips.Length == 0)
            {
                return;
            }
            // With several clips and a previous pick, one of Length-1 indices is drawn and any
            // index at or above Last is shifted up. For 4 clips with Last 2, a draw of 0, 1 or 2
            // becomes 0, 1 or 3, so the last clip is skipped and the rest stay equally likely.
            int i = b.Clips.Length > 1 && b.Last >= 0
                ? UnityEngine.Random.Range(0, b.Clips.Length - 1)
                : UnityEngine.Random.Range(0, b.Clips.Length);
            if (b.Clips.Length > 1 && b.Last >= 0 && i >= b.Last)
            {
                i++;
            }
            b.Last = i;
            var clip = b.Clips[i];
            var go = new GameObject("winemaking_press_sfx");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = MinDistance;
            src.maxDistance = MaxDistance;
            src.dopplerLevel = 0f;
            // Null when no vanilla source has a mixer group.
            src.outputAudioMixerGroup = Mixer();
            src.clip = clip;
            // Embedded banks keep VolumeRange at (1,1), so they play at exactly OwnVolume; vanilla
            // banks scale the effect's own range.
            src.volume = b.Volume * UnityEngine.Random.Range(b.VolumeRange.x, b.VolumeRange.y);
            src.pitch = UnityEngine.Random.Range(b.PitchRange.x, b.PitchRange.y);
            src.Play();
            // A lower pitch plays longer, so the lifetime divides by pitch, floored at 0.1. A 1 s
            // clip at pitch 0.94 lives about 1.06 + 0.2 = 1.26 s.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, src.pitch) + 0.2f);
            // Played counts every play, but only the first three per bank are logged.
            if (++b.Played <= 3)
            {
                WinemakingPlugin.Log.LogInfo($"press sound {kind}: {clip.name}");
            }
            LastClip = clip.name;
        }
        // The clip that was played last.
        internal static string LastClip { get; private set; }
        // Loads the bank's clips once: the embedded ones first, else a vanilla effect's.
        static Bank Resolve(Kind kind)
        {
            var b = Banks[kind];
            // Resolved is set before loading, so a bank that finds no clips is searched and warned
            // about only once.
            if (b.Resolved || Visuals.IsHeadless)
            {
                return b;
            }
            b.Resolved = true;
            var embedded = typeof(PressSounds).Assembly.GetManifestResourceNames()
                .Where(r => r.StartsWith(Root + b.File) && r.EndsWith(".wav"))
                .OrderBy(r => r)
                .Select(r => WineAudio.Get(r.Substring(Root.Length, r.Length - Root.Length - 4)))
                .Where(c => c != null)
                .ToList();
            if (embedded.Count > 0)
            {
                b.Clips = embedded.ToArray();
                b.Source = "embedded " + b.File + "*.wav";
                b.Volume = b.OwnVolume;
                // Embedded clips vary pitch less than the default 0.92–1.08.
                b.PitchRange = new Vector2(0.94f, 1.06f);
            }
            else
            {
                foreach (var name in b.Vanilla)
                {
                    // Searches the prefab's children, inactive ones included, for the effect
                    // component.
                    var sfx = PrefabManager.Cache.GetPrefab<GameObject>(name)?.GetComponentInChildren<ZSFX>(true);
                    var clips = sfx != null && sfx.m_audioClips != null
                        ? sfx.m_audioClips.Where(c => c != null).ToArray()
                        : new AudioClip[0];
                    if (clips.Length != 0)
                    {
                        b.Clips = clips;
                        b.Source = "vanilla " + name;
                        b.Volume = b.VanillaVolume;
                        // The maxima are clamped to at least the minima, so the random ranges stay
                        // ordered; pitch is widened by 5% each way, e.g. 1..1 becomes 0.95..1.05.
                        b.VolumeRange = new Vector2(sfx.m_minVol, Mathf.Max(sfx.m_minVol, sfx.m_maxVol));
                        b.PitchRange = new Vector2(sfx.m_minPitch * 0.95f, Mathf.Max(sfx.m_minPitch, sfx.m_maxPitch) * 1.05f);
                        break;
                    }
                }
            }
            // With no clips from either source, Play returns silently for this bank.
            if (b.Clips.Length == 0)
            {
                b.Source = "none";
                WinemakingPlugin.Log.LogWarning($"press sounds: no clips for {kind} (no {b.File}*.wav, none of {string.Join(", ", b.Vanilla)})");
            }
            else
            {
                WinemakingPlugin.Log.LogInfo("press sounds: " + Describe(kind));
            }
            return b;
        }
        // The mixer group of the first vanilla effect that has one, searched once.
        static AudioMixerGroup Mixer()
        {
            if (!_mixerSearched)
            {
                _mixerSearched = true;
                // The bank fallbacks are tried first and the hammer effect is tried last; the
                // first AudioSource that has a group wins.
                foreach (var name in Banks.Values.SelectMany(b => b.Vanilla).Concat(new[] { "sfx_build_hammer_wood" }))
                {
                    var source = PrefabManager.Cache.GetPrefab<GameObject>(name)?.GetComponentInChildren<AudioSource>(true);
                    if (source != null && source.outputAudioMixerGroup != null)
                    {
                        _mixer = source.outputAudioMixerGroup;
                        break;
                    }
                }
            }
            return _mixer;
        }
        /// <summary>
        /// File, Vanilla and both volumes are set in the table above; the remaining fields are
        /// filled in by Resolve and Play.
        /// </summary>
        sealed class Bank
        {
            public string File;
            public string[] Vanilla;
            public float OwnVolume;
            public float VanillaVolume;
            public float Volume;
            public bool Resolved;
            public int Played;
            public AudioClip[] Clips = new AudioClip[0];
            /// <summary>
            /// -1 means nothing has been played yet, so the first pick ranges over all clips.
            /// </summary>
            public int Last = -1;
            public Vector2 VolumeRange = Vector2.one;
            public Vector2 PitchRange = new Vector2(0.92f, 1.08f);
            public string Source = "";
        }
        internal enum Kind
        {
            Landing,
            Step,
        }
    }
}
