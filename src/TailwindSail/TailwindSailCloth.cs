using System;
using System.Collections.Generic;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.JokeWines;

namespace Winemaking.Features.TailwindSail
{
    /// Makes a ship's sail fill out on each puff of a Tailwind drinker aboard. It uses a MagicaCloth2
    /// wind zone on the mast, added on top of the game's own wind. This is for looks only, and only
    /// for this player.
    internal sealed class TailwindSailCloth : MonoBehaviour
    {
        /// Each puff lasts two seconds.
        public const float PuffSeconds = 2f;

        /// Upper limit of the summed wind of overlapping puffs.
        public const float PuffWindMax = 100f;

        /// The pressure at the very crest of a puff, added to the game's own wind at that moment.
        /// A steady breeze stays the way the game makes it; a puff only puffs the cloth out on top.
        internal static float PuffWind = 40f;
        /// <summary>
        /// A special puff's crest pressure, used instead of PuffWind when the scheduled sound is
        /// special.
        /// </summary>
        internal static float PuffWindSpecial = 70f;

        /// A puff whose time lies further back than this, in seconds, is skipped rather than made late.
        public const double LateSound = 1.5;

        /// The zone's bottom edge never goes lower than this above the deck.
        public const float MinAboveDeck = 2.8f;

        /// How far above the yard the zone reaches; also its turbulence.
        public const float AboveYard = 0.75f;

        /// The zone's depth, fore and aft.
        public const float Depth = 3f;

        /// At most this many puffs at once; more are counted but not felt.
        private const int MaxPuffs = 8;

        /// <summary>
        /// Set in Awake from components on the same object; Update does nothing but clear state
        /// while either is missing.
        /// </summary>
        private Ship _ship;
        private ZNetView _nview;
        private MagicaCloth2.MagicaWindZone _zone;

        /// The wind this ship's zone is making now; zero if it makes none.
        internal float Wind => _zone != null && _zone.enabled ? _zone.main : 0f;

        /// The wind zone, or null before it is built.
        internal MagicaCloth2.MagicaWindZone Zone => _zone;

        /// <summary>
        /// Returns null for a null ship or for a ship without this component.
        /// </summary>
        internal static TailwindSailCloth For(Ship ship) => ship == null ? null : ship.GetComponent<TailwindSailCloth>();

        /// Keyed by the player's ZDO id.
        private sealed class Drinker
        {
            /// <summary>
            /// Drinker state lives only in this ship's component and is rebuilt from the player's
            /// ZDO on each scan.
            /// </summary>
            public ZDOID Id;
            public int Seed;
            public int Stars;
            public long StartMs;
            public long EndMs;
            /// <summary>
            /// Game time, in seconds, of the next scheduled puff; only valid once Next is zero or
            /// more.
            /// </summary>
            public double NextTime;
            public bool Seen;
            /// <summary>
            /// Index of the next scheduled puff; -1 means the schedule must restart from puff 0 at
            /// the drinker's start time.
            /// </summary>
            public int Next = -1;
        }
        private readonly List<Drinker> _drinkers = new List<Drinker>(2);
        /// <summary>
        /// Unordered slots: an expired puff is overwritten by the last live one, so order is not
        /// kept.
        /// </summary>
        private readonly double[] _puffTime = new double[MaxPuffs];
        private readonly bool[] _puffSpecial = new bool[MaxPuffs];
        private int _puffCount;

        // Diagnostics.
        internal static int ZonesCreated;
        /// <summary>
        /// Counts every scheduled puff that was due while the sail was up, including those dropped
        /// at MaxPuffs.
        /// </summary>
        internal int Puffs;
        internal int SpecialPuffs;
        internal int Aboard;
        internal double LastPuffTime;
        internal bool LastPuffSpecial;

        private void Awake()
        {
            _ship = GetComponent<Ship>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // Any missing piece or switched-off option drops all drinkers and puffs and stills the
            // zone, so nothing old carries over once things come back.
            if (_ship == null || _nview == null || !_nview.IsValid() || ZNet.instance == null || ZDOMan.instance == null || !TailwindSailConfig.Params.Enabled || !TailwindSailConfig.PuffsWanted)
            {
                _drinkers.Clear();
                _puffCount = 0;
                Aboard = 0;
                SetWind(0);
                return;
            }

            double now = ZNet.instance.GetTimeSeconds();
            bool sailUp = _ship.IsSailUp();
            List<Player> players = TailwindSailPatches.PlayersRef(_ship);
            // With no players and nobody remembered, a scan would do nothing, so it is skipped.
            if (players.Count > 0 || _drinkers.Count > 0)
            {
                ScanDrinkers(players, now, sailUp);
            }
            else
            {
                Aboard = 0;
            }

            float wind = 0f;
            // Walks backwards so that the swap-remove below never skips a slot that is still
            // unvisited.
            for (int i = _puffCount - 1; i >= 0; i--)
            {
                double age = now - _puffTime[i];
                if (age >= PuffSeconds)
                {
                    // Swap-remove: the last slot moves into i; it was already visited, being
                    // higher, so it is not counted twice.
                    _puffCount--;
                    _puffTime[i] = _puffTime[_puffCount];
                    _puffSpecial[i] = _puffSpecial[_puffCount];
                    continue;
                }
                // Overlapping puffs add up; for example, two ordinary puffs at their crest give
                // 80, and the sum is capped at PuffWindMax below.
                wind += (_puffSpecial[i] ? PuffWindSpecial : PuffWind) * TailwindSailMath.GustShape(age, PuffSeconds);
            }

            // No puff while the sail is furled.
            SetWind(sailUp ? Mathf.Min(wind, PuffWindMax) : 0f);
        }

        /// <summary>
        /// Refreshes drinkers from the players aboard and turns each schedule entry now due into a
        /// puff.
        /// </summary>
        private void ScanDrinkers(List<Player> players, double now, bool sailUp)
        {
            // Anyone not seen again in this scan is dropped below.
            foreach (Drinker drinker in _drinkers)
            {
                drinker.Seen = false;
            }
            // ZDO start and end times are in milliseconds; the game clock is in seconds.
            long nowMs = (long)(now * 1000.0);
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null || player.IsDead())
                {
                    continue;
                }
                ZDOID id = player.GetZDOID();
                ZDO zdo = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                // Only a player whose ZDO has the effect set to 1 counts as a drinker.
                if (zdo == null || zdo.GetInt(JokeFxState.KeyFx, 0) != (int)JokeEffect.Fart)
                {
                    continue;
                }
                long endMs = zdo.GetLong(JokeFxState.KeyEnd, 0);
                // An expired effect is skipped, so its drinker is removed below this same frame.
                if (nowMs >= endMs)
                {
                    continue;
                }
                See(id, zdo.GetInt(JokeFxState.KeySeed, 0), zdo.GetLong(JokeFxState.KeyStart, 0), endMs, JokeFxState.Stars(zdo));
            }

            // While the world sleeps, the schedule runs on but no puff is made.
            bool scheduleOnly = JokeFxState.WorldSleeping;
            Aboard = 0;

            // Walks backwards because RemoveAt shifts later entries down.
            for (int d = _drinkers.Count - 1; d >= 0; d--)
            {
                Drinker drinker = _drinkers[d];
                if (!drinker.Seen)
                {
                    _drinkers.RemoveAt(d);
                    continue;
                }
                Aboard++;
                double start = drinker.StartMs / 1000.0;
                double end = drinker.EndMs / 1000.0;

                if (drinker.Next < 0)
                {
                    drinker.Next = 0;
                    drinker.NextTime = JokeSchedule.FartTime(drinker.Seed, start, 0, drinker.Stars);
                }
                // Catches up on every due entry: entries too old, past the end, made while furled
                // or while sleeping move the schedule on without a puff.
                while (drinker.NextTime <= now)
                {
                    // Puffs later than LateSound seconds are dropped so a stall does not let out a
                    // burst of old puffs.
                    if (sailUp && !scheduleOnly && now - drinker.NextTime < LateSound && drinker.NextTime < end)
                    {
                        var choice = JokeSchedule.FartChoose(drinker.Seed, drinker.Next, drinker.Stars, WineAudio.Names(JokeSchedule.FartPrefix));
                        AddPuff(drinker.NextTime, choice.Special);
                    }
                    drinker.Next++;
                    drinker.NextTime = JokeSchedule.FartTime(drinker.Seed, start, drinker.Next, drinker.Stars);
                }
            }
        }

        /// <summary>
        /// Finds or adds the drinker by id; a changed seed, start or star level means a new drink,
        /// so the schedule restarts.
        /// </summary>
        private void See(ZDOID id, int seed, long startMs, long endMs, int stars)
        {
            Drinker drinker = null;
            for (int i = 0; i < _drinkers.Count; i++)
            {
                if (_drinkers[i].Id == id)
                {
                    drinker = _drinkers[i];
                    break;
                }
            }
            if (drinker == null)
            {
                drinker = new Drinker { Id = id };
                _drinkers.Add(drinker);
            }
            if (drinker.Seed != seed || drinker.StartMs != startMs || drinker.Stars != stars)
            {
                drinker.Seed = seed;
                drinker.StartMs = startMs;
                drinker.Stars = stars;
                drinker.Next = -1;
            }
            // The end may move on its own, for example when the drink is extended, without
            // restarting the schedule.
            drinker.EndMs = endMs;
            drinker.Seen = true;
        }

        /// <summary>
        /// Counters and the last-puff record are updated even when every slot is full and the puff
        /// is not felt.
        /// </summary>
        private void AddPuff(double at, bool special)
        {
            Puffs++;
            if (special)
            {
                SpecialPuffs++;
            }
            LastPuffTime = at;
            LastPuffSpecial = special;
            if (_puffCount >= MaxPuffs)
            {
                return;
            }
            _puffTime[_puffCount] = at;
            _puffSpecial[_puffCount] = special;
            _puffCount++;
        }

        private void SetWind(float wind)
        {
            // Near-zero wind switches the zone off rather than leaving it on with a tiny pressure.
            if (wind <= 0.01f)
            {
                if (_zone != null && _zone.enabled)
                {
                    _zone.main = 0f;
                    _zone.enabled = false;
                }
                return;
            }
            // The zone may not yet be buildable, for example before the cloth has a team; the next
            // frame tries again.
            if (!EnsureZone())
            {
                return;
            }
            _zone.main = wind;
            // The puff always blows toward the ship's bow, whichever way the real wind blows.
            _zone.SetWindDirection(_ship.transform.forward, false);
            if (!_zone.enabled)
            {
                _zone.enabled = true;
            }
        }

        /// The zone is built on the ship's first wind. The cloth must be valid and its team frame
        /// must sit well above the mast's root. The zone is a child of the mast, uses the inverse of
        /// the mast's scale, and is a box along the sail from its bottom edge to just above the yard.
        private bool EnsureZone()
        {
            if (_zone != null)
            {
                return true;
            }
            MagicaCloth2.MagicaCloth cloth = _ship.m_sailCloth;
            if (cloth == null || _ship.m_mastObject == null || !cloth.IsValid())
            {
                return false;
            }
            Transform parent = _ship.m_mastObject.transform;

            // The zone stands upright in the ship's frame, facing along the mast's forward laid flat on the deck plane.
            Vector3 up = _ship.transform.up;
            // A frame less than half a metre above the mast's root is taken as not yet placed, and
            // the build waits.
            if (!TryTeamCentre(cloth, out Vector3 yard) || Vector3.Dot(yard - parent.position, up) < 0.5f)
            {
                return false;
            }
            Vector3 ahead = Vector3.ProjectOnPlane(parent.forward, up);
            Quaternion rotation = Quaternion.LookRotation(ahead.sqrMagnitude > 0.0001f ? ahead : _ship.transform.forward, up);
            Quaternion inv = Quaternion.Inverse(rotation);

            // Converts a world point into the zone frame centred on the yard, so y is height above
            // the yard and x is across the sail.
            Vector3 Local(Vector3 world) => inv * (world - yard);

            // Below only as far as the unfurled sail reaches, and never closer to the deck than MinAboveDeck.
            float bottom = _ship.m_sailUnfurledPosition != null ? Local(_ship.m_sailUnfurledPosition.position).y - 0.5f : -5f;
            // The bottom is at least MinAboveDeck over the deck and at least 0.25 below the yard.
            // For example, a sail ending at -6 with the deck at -7 gives max(-6.5, -4.2) = -4.2.
            bottom = Mathf.Min(Mathf.Max(bottom, Local(TailwindSailCloth.Deck(_ship)).y + MinAboveDeck), -0.25f);

            // Half-width: at least a metre, wide enough for the sail renderer's bounds, plus a margin, capped at eight metres.
            float half = 1f;
            Renderer skin = cloth.SerializeData.sourceRenderers.Count > 0 ? cloth.SerializeData.sourceRenderers[0] : null;
            if (skin != null)
            {
                Bounds b = skin.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The eight corners of the world-space bounds box, one per sign combination of
                    // the extents.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    half = Mathf.Max(half, Mathf.Abs(Local(corner).x));
                }
            }
            half = Mathf.Min(half + 0.25f, 8f);

            // Full height, from the bottom up to AboveYard over the yard; for example, bottom -4.2
            // gives 4.95.
            float above = AboveYard - bottom;
            GameObject go = new GameObject("Winemaking_SailPuff");
            // Kept inactive while it is set up, so the zone does not start before its mode and
            // size are set.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            // The centre sits halfway between the bottom and the top edge, along the zone's up.
            go.transform.SetPositionAndRotation(yard + rotation * new Vector3(0f, (AboveYard + bottom) * 0.5f, 0f), rotation);
            Vector3 s = parent.lossyScale;
            // Undoes the mast's scale so the zone's size is in world metres; a zero-scale axis is
            // left at 1 to avoid division by zero.
            go.transform.localScale = new Vector3(SafeInv(s.x), SafeInv(s.y), SafeInv(s.z));
            _zone = go.AddComponent<MagicaCloth2.MagicaWindZone>();
            _zone.mode = MagicaCloth2.MagicaWindZone.Mode.BoxDirection;
            _zone.size = new Vector3(2f * half, above, Depth);
            _zone.isAddition = true;
            _zone.turbulence = AboveYard;
            _zone.main = 0f;
            go.SetActive(true);
            // Built switched off; SetWind turns it on.
            _zone.enabled = false;
            ZonesCreated++;
            return true;
        }

        private static float SafeInv(float v) => Mathf.Abs(v) > 0.0001f ? 1f / v : 1f;

        /// <summary>
        /// Deck height point under the mast: the mast's position lowered or raised along the ship's
        /// up to the helm attach point's height. Without a helm, or with the attach point not above
        /// the mast, the mast itself is used.
        /// </summary>
        internal static Vector3 Deck(Ship ship)
        {
            Vector3 mast = ship.m_mastObject.transform.position;
            Vector3 up = ship.transform.up;
            Transform attach = ship.m_shipControlls != null ? ship.m_shipControlls.m_attachPoint : null;
            float under = attach != null ? Vector3.Dot(attach.position - mast, up) : 0f;
            return under > 0f ? mast + up * under : mast;
        }

        /// Returns the world position of this cloth's team frame. It returns false when the process
        /// has no team yet, when the team is gone, or when the frame is still at the origin.
        internal static bool TryTeamCentre(MagicaCloth2.MagicaCloth cloth, out Vector3 centre)
        {
            centre = Vector3.zero;
            int teamId = cloth != null && cloth.Process != null ? cloth.Process.TeamId : 0;
            MagicaCloth2.TeamManager team = MagicaCloth2.MagicaManager.Team;
            // The team id also indexes centerDataArray, so the range check is needed before
            // reading it.
            if (teamId <= 0 || team == null || !team.IsValid() || !team.ContainsTeamData(teamId) || team.centerDataArray == null || teamId >= team.centerDataArray.Count)
            {
                return false;
            }
            Unity.Mathematics.float3 c = team.centerDataArray.GetNativeArray()[teamId].frameWorldPosition;
            centre = new Vector3(c.x, c.y, c.z);
            // A frame still at the origin is taken as not yet filled in.
            return centre != Vector3.zero;
        }
    }
}
