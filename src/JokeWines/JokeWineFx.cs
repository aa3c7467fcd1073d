/*
 * Each player carries one of these components, which reads a joke-wine effect from that player's
 * networked ZDO and plays the matching local particles and sounds for the fart, firefly and skald
 * variants. Update refreshes the cached state four times a second, tracks smoothed ground speed
 * every frame, and decides activity from the effect's end time against network time and the
 * player's death. It then drives three tick routines. The static Instances list lets the
 * components coordinate: concurrent fart sounds are capped, a firefly particle budget is shared by
 * distance and stars, and skald singers are grouped into parts. Static counters and Last* fields
 * record totals and the most recent event.
 */
using System.Collections.Generic;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.JokeWines
{
    internal sealed class JokeWineFx : MonoBehaviour
    {
        /// <summary>
        /// Each component adds itself in Awake and removes itself in OnDestroy. The fart sound cap,
        /// the firefly budget and the skald singer grouping all walk this list.
        /// </summary>
        internal static readonly List<JokeWineFx> Instances = new();

        /// <summary>
        /// These points are passed through WineAudio.Rolloff to shape the fart source's falloff.
        /// Gain holds at 1 through x = 0.1, drops to 0.51 by 0.3, and reaches 0 at x = 1.
        /// </summary>
        internal static readonly Vector2[] FartRolloff =
        {
            new(0f, 1f), new(0.1f, 1f), new(0.2f, 0.83f), new(0.3f, 0.51f),
            new(0.5f, 0.2f), new(0.7f, 0.14f), new(0.9f, 0.08f), new(1f, 0f),
        };

        /// <summary>
        /// This value is both the fart source's range and the cutoff for starting a sound. Fart
        /// only plays when the listener is within 31 m.
        /// </summary>
        public const float FartHearing = 30f;
        /// <summary>
        /// The count covers every component whose fart source is playing, this one included.
        /// </summary>
        public const int MaxConcurrentFarts = 3;
        public const float FartBaseVolume = 0.9f;

        private Player _player;
        private ZNetView _nview;

        // state
        private float _nextRead;
        /// <summary>
        /// Both times are in milliseconds as stored in the ZDO. Update compares _endMs with network
        /// seconds times 1000.
        /// </summary>
        private long _startMs, _endMs;
        private int _seed;
        internal JokeEffect Fx { get; private set; }
        internal int Stars { get; private set; }
        /// <summary>
        /// The fields _fartSeed, _fartStars and _fartStart snapshot the inputs the schedule was
        /// built from. Starting at -1 makes the first TickFart rebuild it.
        /// </summary>
        private int _fartStars = -1;

        // fart
        private int _fartSeed;
        private long _fartStart;
        private int _fartIndex;
        /// <summary>
        /// The next scheduled fart, in network seconds.
        /// </summary>
        private double _nextFart;
        private AudioSource _fartSource;
        private ParticleSystem _puff, _ring;
        internal string LastFartClip;
        internal bool LastFartSpecial;
        internal int LastFartVariant = -1;
        /// <summary>
        /// These static totals are summed over every instance.
        /// </summary>
        internal static int FartEvents, FartSoundsPlayed, FartSoundsMuted, FartSoundsLimited, FartSpecials;
        internal float LastFartVolume;
        internal int LastPuffCount;
        internal double LastFartTime;

        // firefly
        private ParticleSystem _sparks, _pairs, _spiral;
        private bool _fireflyWanted;
        /// <summary>
        /// The value stays -1 until the first budget pass; SparkAllowance reports it as 0.
        /// </summary>
        private int _allowance = -1;
        /// <summary>
        /// Starting at -1 forces ApplyAllowance the first time fireflies are shown.
        /// </summary>
        private int _appliedAllowance = -1, _appliedStars = -1;
        private float _nextPair, _nextSpiral;
        private Vector3 _lastPos;
        private float _speed;
        internal static int PairsEmitted, SpiralBursts, BudgetRecomputes;
        /// <summary>
        /// The next budget time is shared by all instances. Setting it to 0 makes the next
        /// TickFirefly of any instance recompute the budget.
        /// </summary>
        private static float s_nextBudget;

        // skald
        private AudioSource _voice;
        /// <summary>
        /// Both slots are read from the ZDO, and -1 means no slot.
        /// </summary>
        private int _singSlot = -1, _stopSlot = -1;
        /// <summary>
        /// The value long.MinValue means no phrase has been started.
        /// </summary>
        private long _voicePhrase = long.MinValue;
        /// <summary>
        /// _fade holds the seconds left in a fade-out and is negative when no fade is running.
        /// _fadeFrom is the volume the fade started from.
        /// </summary>
        private float _fade = -1f, _fadeFrom;
        internal static int VoicesStarted, VoicesLate, VoicesStopped;
        internal int VoicePart = -1;
        internal static string LastPlan = "";

        internal bool SparksOn => _sparks != null && _sparks.isEmitting;
        internal int SparkAllowance => System.Math.Max(0, _allowance);
        internal float SparkMaxSize => _sparks != null ? _sparks.main.startSize.constantMax : 0f;
        internal int SparkMaxParticles =>
            (_sparks != null ? _sparks.main.maxParticles : 0) +
            (_pairs != null ? _pairs.main.maxParticles : 0) +
            (_spiral != null ? _spiral.main.maxParticles : 0);
        internal int SparkLiveParticles =>
            (_sparks != null ? _sparks.particleCount : 0) +
            (_pairs != null ? _pairs.particleCount : 0) +
            (_spiral != null ? _spiral.particleCount : 0);
        internal float MoveSpeed => _speed;

        internal long PlayerId => _player != null ? _player.GetPlayerID() : 0;
        internal Player Owner => _player;
        /// <summary>
        /// Returns null when the view is missing or invalid.
        /// </summary>
        internal ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        internal int SingPhrase => _singSlot;
        internal bool VoicePlaying => _voice != null && _voice.isPlaying;

        public static JokeWineFx For(Player p)
        {
            return p != null ? p.GetComponent<JokeWineFx>() : null;
        }

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
            // Seeding the last position keeps the first TrackSpeed from measuring a jump from the
            // origin.
            _lastPos = transform.position;
            Instances.Add(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            // Resetting the shared timer makes the remaining instances share the firefly budget
            // again on their next tick.
            s_nextBudget = 0f;
        }

        private void Update()
        {
            if (Visuals.IsHeadless || _nview == null || !_nview.IsValid() || ZNet.instance == null) return;

            if (Time.time >= _nextRead)
            {
                // The ZDO is read at most four times a second, and the cached values are used in
                // between.
                _nextRead = Time.time + 0.25f;
                ReadState();
            }
            // Speed is tracked even while no effect runs, so the smoothed value has settled when
            // the spiral check needs it.
            TrackSpeed();

            double now = ZNet.instance.GetTimeSeconds();
            // For example, with _endMs at 60000 and now at 59.9 s, 59900 < 60000, so the effect is
            // active.
            bool active = Fx != JokeEffect.None && now * 1000.0 < _endMs && !_player.IsDead();

            if (active && Fx == JokeEffect.Fart) TickFart(now);
            // Firefly and skald are ticked every frame with a wanted flag so they can stop or fade
            // when the effect ends. Fireflies are also hidden while the player is in bed.
            TickFirefly(active && Fx == JokeEffect.Firefly && !_player.InBed());
            TickSkald(active && Fx == JokeEffect.Skald, now);
        }

        private void ReadState()
        {
            var z = _nview.GetZDO();
            Fx = (JokeEffect)z.GetInt(JokeFxState.KeyFx, 0);
            _startMs = z.GetLong(JokeFxState.KeyStart, 0L);
            _endMs = z.GetLong(JokeFxState.KeyEnd, 0L);
            _seed = z.GetInt(JokeFxState.KeySeed, 0);
            Stars = JokeFxState.Stars(z);
            ReadSkald(z);
        }

        private void TrackSpeed()
        {
            Vector3 pos = transform.position;
            Vector3 d = pos - _lastPos;
            _lastPos = pos;
            d.y = 0f;
            if (Time.deltaTime > 0f)
            {
                // This is horizontal speed in m/s, capped at 20. Moving 0.1 m in 0.02 s gives 5
                // m/s.
                float instant = Mathf.Min(d.magnitude / Time.deltaTime, 20f);
                // Exponential smoothing with weight deltaTime×6 is about 0.1 per frame at 60 fps.
                // Frames of 1/6 s or longer snap straight to the instant value.
                _speed = Mathf.Lerp(_speed, instant, Mathf.Clamp01(Time.deltaTime * 6f));
            }
        }

        // ---------------------------------------------------------- listener

        /// <summary>The camera is the listener; without one, the local player.</summary>
        private static Transform Listener()
        {
            if (GameCamera.instance != null) return GameCamera.instance.transform;
            if (Player.m_localPlayer != null) return Player.m_localPlayer.transform;
            return null;
        }

        private static float Hearing(Vector3 pos)
        {
            Transform t = Listener();
            // With no listener the distance is 0, which passes both range checks in Fart.
            return t != null ? Vector3.Distance(t.position, pos) : 0f;
        }

        // --------------------------------------------------------------- fart

        private void TickFart(double now)
        {
            // A new seed, star count or start time restarts the schedule at index 0. The start
            // time is converted from milliseconds to seconds to match network time.
            if (_fartSeed != _seed || _fartStars != Stars || _fartStart != _startMs)
            {
                _fartSeed = _seed;
                _fartStars = Stars;
                _fartStart = _startMs;
                _fartIndex = 0;
                _nextFart = JokeSchedule.FartTime(_seed, _startMs / 1000.0, 0, Stars);
            }

            bool sleeping = JokeFxState.WorldSleeping;
            // The loop catches up on every due time in one frame.
            while (now >= _nextFart)
            {
                // A missed fart (away, or the world was asleep) just advances - it
                // never plays late out of context.
                if (now - _nextFart < 1.5 && !sleeping) Fart(_fartIndex, _nextFart);
                _fartIndex++;
                _nextFart = JokeSchedule.FartTime(_seed, _startMs / 1000.0, _fartIndex, Stars);
            }
        }

        public static float FartVolume(int stars, float decorativeVolume)
        {
            // Decorative volume is clamped to 0..1 and the product is capped at 1. At 0.5
            // decorative volume the result is 0.45 × FartVolumeScale(stars).
            return Mathf.Min(1f, FartBaseVolume * JokeSchedule.FartVolumeScale(stars) *
                                 Mathf.Clamp01(decorativeVolume));
        }

        private void Fart(int index, double at)
        {
            // This counts every in-context fart, including those later muted, out of range or over
            // the cap.
            FartEvents++;
            LastFartTime = at;

            var names = WineAudio.Names(JokeSchedule.FartPrefix);
            var pick = JokeSchedule.FartChoose(_seed, index, Stars, names);
            LastFartVariant = pick.Variant;
            LastFartSpecial = pick.Special;
            // A variant of -1 means no clip was chosen.
            LastFartClip = pick.Variant >= 0 ? names[pick.Variant] : null;
            FartSpecials += pick.Special ? 1 : 0;

            // The emission point sits 0.85 m up and 0.3 m behind the player.
            Vector3 back = _player.transform.position + Vector3.up * 0.85f -
                           _player.transform.forward * 0.3f;
            // The puff shows within 40 m and runs before the sound checks, so muted farts still
            // puff.
            if (Hearing(back) < 40f) Puff(back, pick.Special);

            LastFartVolume = FartVolume(Stars, FermentationConfig.DecorativeVolume.Value);
            if (!FermentationConfig.DecorativeSounds.Value ||
                FermentationConfig.DecorativeVolume.Value <= 0f)
            {
                FartSoundsMuted++;
                return;
            }
            // Sound allows 1 m beyond FartHearing, which is less than the 40 m puff range.
            if (Hearing(back) > FartHearing + 1f) return;

            int playing = 0;
            foreach (var e in Instances)
                if (e._fartSource != null && e._fartSource.isPlaying) playing++;
            if (playing >= MaxConcurrentFarts) { FartSoundsLimited++; return; }

            AudioClip clip = pick.Variant >= 0 ? WineAudio.Get(names[pick.Variant]) : null;
            if (clip == null) return;
            // The source is created on first use and reused for later farts.
            if (_fartSource == null)
                _fartSource = WineAudio.NewSource(gameObject, FartHearing, WineAudio.Rolloff(FartRolloff));
            _fartSource.volume = LastFartVolume;
            _fartSource.clip = clip;
            _fartSource.Play();
            FartSoundsPlayed++;
        }

        private void Puff(Vector3 pos, bool special)
        {
            if (_puff == null) _puff = JokeParticles.CreatePuff(transform);

            // Reduced mode halves counts: max 22 becomes 11, special 18 becomes 9, and the ring's
            // 10 becomes 5. Max(1, …) keeps at least one particle.
            float scale = JokeWinesConfig.Reduced ? 0.5f : 1f;
            // At three or more stars the max look applies whether or not the fart is special.
            bool max = Stars >= 3;
            int count = Mathf.Max(1, Mathf.RoundToInt((max ? 22 : special ? 18 : 14) * scale));

            var rot = Quaternion.LookRotation(-_player.transform.forward);
            _puff.transform.SetPositionAndRotation(pos, rot);
            var main = _puff.main;
            // Size and speed are set on each call because the same system serves both the max and
            // normal looks.
            main.startSize = max
                ? new ParticleSystem.MinMaxCurve(0.24f, 0.5f)
                : new ParticleSystem.MinMaxCurve(0.18f, 0.4f);
            main.startSpeed = max
                ? new ParticleSystem.MinMaxCurve(0.35f, 1.1f)
                : new ParticleSystem.MinMaxCurve(0.25f, 0.8f);
            _puff.Emit(count);
            LastPuffCount = count;

            if (max)
            {
                if (_ring == null) _ring = JokeParticles.CreateRing(transform);
                _ring.transform.SetPositionAndRotation(pos, rot);
                int r = Mathf.Max(1, Mathf.RoundToInt(10f * scale));
                _ring.Emit(r);
                LastPuffCount += r;
            }
        }

        // ------------------------------------------------------------ firefly

        private void TickFirefly(bool wanted)
        {
            if (wanted != _fireflyWanted)
            {
                _fireflyWanted = wanted;
                // Any change in wanted resets the shared timer, so every instance is rebudgeted
                // right away.
                s_nextBudget = 0f;
            }
            if (Time.time >= s_nextBudget) RecomputeBudget();

            // An allowance of 0 from the budget hides fireflies even while they are wanted.
            bool show = wanted && _allowance > 0;
            if (show && _sparks == null) _sparks = JokeParticles.CreateSparks(transform);

            if (show && (_appliedAllowance != _allowance || _appliedStars != Stars)) ApplyAllowance();

            if (_sparks != null)
            {
                if (show && !_sparks.isEmitting) _sparks.Play(true);
                else if (!show && _sparks.isEmitting) _sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (!show) return;

            var intensity = FireflyTiers.Intensity(Stars, _allowance);
            // Pairs need two or more stars and room for both particles of a pair.
            if (Stars >= 2 && _pairs != null && _pairs.main.maxParticles >= 2 && Time.time >= _nextPair)
            {
                // The interval is PairEvery[Stars] / max(0.2, intensity) × 0.8–1.25. With a base
                // of 4 and intensity 0.5 that is 8 s, jittered to 6.4–10 s. The 0.2 floor limits
                // the interval to five times the base.
                _nextPair = Time.time + FireflyTiers.PairEvery[Stars] / Mathf.Max(0.2f, intensity) *
                            Random.Range(0.8f, 1.25f);
                EmitPair();
            }
            // The spiral also needs three or more stars and smoothed speed at or above
            // SpiralMinSpeed.
            if (Stars >= 3 && _spiral != null && _spiral.main.maxParticles > 0 &&
                _speed >= FireflyTiers.SpiralMinSpeed && Time.time >= _nextSpiral)
            {
                _nextSpiral = Time.time + FireflyTiers.SpiralEvery;
                EmitSpiral(Mathf.Max(3, Mathf.RoundToInt(FireflyTiers.SpiralCount * intensity)));
            }
        }

        /// <summary>Shares the particle budget among all effects that want fireflies.</summary>
        private static void RecomputeBudget()
        {
            // One call refreshes every instance, so the shared timer limits the pass to once every
            // 0.5 s.
            s_nextBudget = Time.time + 0.5f;
            BudgetRecomputes++;
            var fs = new List<JokeWineFx>();
            var dists = new List<float>();
            var stars = new List<int>();
            var local = Listener();
            foreach (var e in Instances)
            {
                if (e == null) continue;
                if (!e._fireflyWanted) { e._allowance = 0; continue; }
                fs.Add(e);
                // With no listener every distance is 0.
                dists.Add(local != null ? Vector3.Distance(local.position, e.transform.position) : 0f);
                stars.Add(e.Stars);
            }
            // The alloc array lines up index by index with fs, dists and stars.
            int[] alloc = FireflyTiers.Allocate(dists, stars, JokeWinesConfig.Reduced);
            for (int i = 0; i < fs.Count; i++) fs[i]._allowance = alloc[i];
        }

        private void ApplyAllowance()
        {
            _appliedAllowance = _allowance;
            _appliedStars = Stars;
            // The allowance is divided into core, pair and trail particle counts.
            FireflyTiers.Split(Stars, _allowance, out int cores, out int pairs, out int trail);
            float intensity = FireflyTiers.Intensity(Stars, _allowance);

            var main = _sparks.main;
            // The core count is kept at 1 or more even when Split returns 0.
            main.maxParticles = Mathf.Max(1, cores);
            var em = _sparks.emission;
            // Emission per second and per metre come from per-star tables scaled by intensity.
            em.rateOverTime = FireflyTiers.Rate[Stars] * intensity;
            em.rateOverDistance = FireflyTiers.RatePerMeter[Stars] * intensity;
            float size = FireflyTiers.Size[Stars];
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f * size, 0.17f * size);

            // Pair and spiral systems are created only once their share is positive. After that,
            // maxParticles follows the share even at 0, which the TickFirefly checks test before
            // emitting.
            if (pairs > 0 && _pairs == null) _pairs = JokeParticles.CreatePairs(transform);
            if (_pairs != null)
            {
                var pm = _pairs.main;
                pm.maxParticles = pairs;
            }
            if (trail > 0 && _spiral == null) _spiral = JokeParticles.CreateSpiral(transform);
            if (_spiral != null)
            {
                var sm = _spiral.main;
                sm.maxParticles = trail;
                sm.startSize = new ParticleSystem.MinMaxCurve(0.07f * size, 0.11f * size);
            }
        }

        private void EmitPair()
        {
            // The centre lies about 1.1 m above the player, offset 0.45–0.95 m in a random
            // direction.
            Vector3 center = transform.position + Vector3.up * 1.1f + Random.onUnitSphere * Random.Range(0.45f, 0.95f);
            var p = new ParticleSystem.EmitParams
            {
                position = center,
                velocity = Random.insideUnitSphere * 0.05f + Vector3.up * 0.05f,
                startLifetime = Random.Range(1.4f, 2f),
                startSize = Random.Range(0.08f, 0.1f) * FireflyTiers.Size[Stars],
                applyShapeToPosition = false,
            };
            _pairs.Emit(p, 1);
            // The second particle uses the same settings 0.1–0.16 m away, so the two read as a
            // close pair.
            p.position = center + Random.onUnitSphere * Random.Range(0.1f, 0.16f);
            _pairs.Emit(p, 1);
            PairsEmitted++;
        }

        /// <summary>One synchronized, spread-out burst.</summary>
        internal void EmitSpiral(int count)
        {
            if (_spiral == null) return;
            float start = Random.Range(0f, Mathf.PI * 2f);
            for (int i = 0; i < count; i++)
            {
                // Particles are evenly spaced around a 0.5 m circle from a random start angle and
                // rise toward 0.9. With count 4 they sit 90° apart at heights 0, 0.225, 0.45 and
                // 0.675.
                float a = start + i * Mathf.PI * 2f / count;
                var p = new ParticleSystem.EmitParams
                {
                    position = new Vector3(Mathf.Cos(a) * 0.5f, i * 0.9f / count, Mathf.Sin(a) * 0.5f),
                    applyShapeToPosition = false,
                };
                _spiral.Emit(p, 1);
            }
            SpiralBursts++;
        }

        // ---- Skald opening singers: per-player phrase progress -------------

        private void ReadSkald(ZDO z)
        {
            _singSlot = z.GetInt(JokeFxState.KeySing, -1);
            _stopSlot = z.GetInt(JokeFxState.KeySingStop, -1);
        }

        // ------------------------------------------------------------ skald

        private void TickSkald(bool active, double now)
        {
            // Any running fade advances every frame before the new decision is made.
            UpdateFade();
            long wanted = long.MinValue;
            double offset = 0.0;
            // Singing needs an active effect, a slot set, and a stop slot different from the sing
            // slot.
            if (active && _singSlot >= 0 && _stopSlot != _singSlot)
            {
                // Up to 1.5 s early is scheduled; up to 9.5 s late starts mid-clip.
                double off = now - SkaldSong.SlotStart(_singSlot);
                // For a slot starting at 100 s: at now 99, off is -1, so playback is delayed 1 s;
                // at now 104, off is 4, so the clip starts 4 s in. From 9.5 s late onward nothing
                // is wanted.
                if (off >= -1.5 && off < 9.5) { wanted = _singSlot; offset = -off; }
            }
            if (wanted == long.MinValue)
            {
                // A playing voice that is not already fading starts a fade when the effect ends,
                // when this phrase is stopped, or when the sing slot moves to another phrase.
                if (_voice != null && _voice.isPlaying && _fade < 0f && (!active || _stopSlot == _voicePhrase || _singSlot != _voicePhrase))
                {
                    _fade = 0.35f;
                    _fadeFrom = _voice.volume;
                    VoicesStopped++;
                }
                return;
            }
            // A phrase already started is not restarted on later frames.
            if (_voicePhrase == wanted) return;
            _voicePhrase = wanted;
            StartVoice(wanted, offset);
        }

        private void StartVoice(long phrase, double delay)
        {
            // The group holds every skald component on this phrase plus this one, leaving out any
            // marked to stop this phrase.
            var sing = new List<SkaldSong.Singer>();
            foreach (var e in Instances)
            {
                if (e == null || e.Fx != JokeEffect.Skald) continue;
                if (e._singSlot != phrase && e != this) continue;
                if (e._stopSlot == phrase) continue; // step-off singers do not start this phrase
                sing.Add(new SkaldSong.Singer { Id = e.PlayerId, Pos = e.transform.position });
            }
            Dictionary<long, int> parts = SkaldSong.AssignParts(sing);

            // The listener is the camera, or this player when there is no camera.
            Vector3 listener = (GameCamera.instance != null ? GameCamera.instance.transform : transform).position;
            HashSet<long> audible = SkaldSong.Audible(listener, sing);
            // A player with no assigned part falls back to part 0.
            VoicePart = parts.TryGetValue(PlayerId, out int mp) ? mp : 0;
            LastPlan = $"slot {phrase}: {sing.Count} singer(s), this part {VoicePart}, audible {audible.Count}, delay {delay:F2} s";
            WinemakingPlugin.Log.LogInfo($"skald: {_player.GetPlayerName()} {LastPlan}");

            // The plan is logged for every singer, but only audible ones play.
            if (!audible.Contains(PlayerId)) return;
            if (!FermentationConfig.DecorativeSounds.Value || FermentationConfig.DecorativeVolume.Value <= 0f) return;
            AudioClip clip = VoicePart < SkaldSong.Parts.Count ? WineAudio.Get(SkaldSong.Parts[VoicePart]) : null;
            if (clip == null) return;
            if (_voice == null)
            {
                _voice = WineAudio.NewSource(gameObject, SkaldSong.Hearing, null);
                _voice.minDistance = 2f;
            }
            // Loudness is divided by the square root of the audible count. Four audible singers at
            // volume 1 each play at 0.8 / 2 = 0.4.
            _voice.volume = 0.8f * FermentationConfig.DecorativeVolume.Value / Mathf.Sqrt(Mathf.Max(1, audible.Count));
            _voice.clip = clip;
            // Reusing the source cancels any fade still pending on it.
            _fade = -1f;
            if (delay > 0.0)
            {
                // Scheduled on the audio clock so early starts line up with the slot.
                _voice.time = 0f;
                _voice.PlayScheduled(AudioSettings.dspTime + delay);
                VoicesStarted++;
            }
            else
            {
                // A non-positive delay means the voice is late, so playback starts that many
                // seconds in, clamped to 0.1 s before the clip's end.
                _voice.time = Mathf.Min((float)-delay, clip.length - 0.1f);
                _voice.Play();
                VoicesLate++;
            }
        }

        private void UpdateFade()
        {
            // The fade is linear over 0.35 s. From a volume of 0.6, the volume is 0.3 after 0.175
            // s, and the source stops at 0.
            if (_fade < 0f || _voice == null) return;
            _fade -= Time.deltaTime;
            if (_fade <= 0f) { _voice.Stop(); _fade = -1f; }
            else _voice.volume = _fadeFrom * Mathf.Clamp01(_fade / 0.35f);
        }
    }
}
