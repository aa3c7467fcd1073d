using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.JokeWines
{
    /// <summary>
    /// Skald's Wine: phrases of joke lyrics ("wine_skald_*"), synced over
    /// world time.
    ///
    /// World time is the conductor: every client computes the same 5 s slots
    /// from the buff's ZDO, so coordination needs no extra messages.
    ///
    /// Choir logic: only the leader of a party (strongest singer, then lowest
    /// id) sets the pace; the others wait for it. Each voice is heard within
    /// 15 m only, and only the three nearest voices are heard at all.
    /// </summary>
    internal static class SkaldSong
    {
        /// <summary>
        /// Pause after the 10 s phrase, indexed by the singer's stars
        /// (35/30/25/20 s).
        /// </summary>
        public static readonly int[] PauseSeconds = { 35, 30, 25, 20 };
        /// <summary>
        /// Slot length in seconds. All timing is measured in whole slots of world time.
        /// </summary>
        public const double Slot = 5;
        /// <summary>Length of a declared phrase in seconds.</summary>
        public const double PhraseLength = 10;
        /// <summary>
        /// PhraseLength / Slot = 10 / 5 = 2 slots.
        /// </summary>
        public const int PhraseSlots = 2;
        /// <summary>How long before a slot the singer may declare it.</summary>
        public const double DecideLead = 2;
        /// <summary>
        /// Singers this close are linked. Chains of such links form one party.
        /// </summary>
        public const float GroupDistance = 8f;
        public const float Hearing = 15f;
        /// <summary>
        /// Sources heard at once: the nearest singers within <see cref="Hearing"/>.
        /// </summary>
        public const int MaxVoices = 3;
        public const string PartPrefix = "wine_skald_";

        // Diagnostic counters: phrases declared, and phrases cut off because
        // the singer could no longer sing.
        internal static int PhrasesDeclared;
        internal static int PhrasesInterrupted;

        /// <summary>Slots in one phrase-plus-pause period for a star band.</summary>
        public static int PeriodSlots(int stars)
        {
            // Phrase plus pause, measured in slots. At 0 stars (10+35)/5 = 9 slots, and at 3 stars
            // (10+20)/5 = 6. Stars are clamped first, so out-of-range values never index past the
            // table.
            return (int)Math.Round((PhraseLength + PauseSeconds[JokeFxState.ClampStars(stars)]) / Slot);
        }

        /// <summary>Clips registered under the wine_skald_ prefix.</summary>
        public static IReadOnlyList<string> Parts => WineAudio.Names(PartPrefix);

        /// <summary>
        /// Never 0, so the modulo in AssignParts is safe even when no clips are registered.
        /// </summary>
        public static int PartCount => Math.Max(1, Parts.Count);

        /// <summary>Humanoid's timer since the last combat action.</summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> LastCombat =
            AccessTools.FieldRefAccess<Humanoid, float>("m_lastCombatTimer");

        /// <summary>Why the local skald could not sing (to the log).</summary>
        internal static string LastRefusal = "";

        /// <summary>Why the local skald holds back its phrase (to the log).</summary>
        internal static string LastWait = "";

        public static long SlotAt(double seconds)
        {
            // Floor rather than a cast, so times just below a slot boundary land in the earlier
            // slot.
            return (long)Math.Floor(seconds / Slot);
        }

        public static double SlotStart(long j)
        {
            return j * Slot;
        }

        /// <summary>First slot starting after <paramref name="now"/>.</summary>
        public static long NextSlot(double now)
        {
            return SlotAt(now) + 1;
        }

        /// <summary>
        /// First slot starting at least DecideLead after the effect start.
        /// </summary>
        public static long FirstSlot(double effectStart)
        {
            // Example: effectStart 8 gives (8+2)/5 = 2 → slot 2, which starts at 10. The epsilon
            // stops an exact quotient from being pushed up to the next slot by floating-point
            // error.
            return (long)Math.Ceiling((effectStart + DecideLead) / Slot - 1e-9);
        }

        /// <summary>
        /// Whether the player can sing now; <paramref name="reason"/> tells why not.
        /// </summary>
        public static bool CanSing(Player p, out string reason)
        {
            // The checks run in order, and the first one that matches becomes the reason. A combat
            // timer under 8 s counts as combat.
            reason = p == null ? "no player"
                : p.IsDead() ? "dead"
                : p.InBed() || p.IsSleeping() ? "sleeping"
                : p.IsSwimming() ? "swimming"
                : p.IsCrouching() ? "sneaking"
                : LastCombat(p) < 8f || p.IsTargeted() ? "combat"
                : p.IsTeleporting() ? "teleporting"
                : null;
            return reason == null;
        }

        /// <summary>
        /// Slot a singer has to declare no earlier than: one pause after the
        /// last phrase committed, or at the first slot at all.
        /// </summary>
        public static long ReadySlot(Singer s)
        {
            // Sing < 0 means no phrase has been committed. Otherwise the next phrase waits one
            // full period after the last start slot.
            return s.Sing < 0
                ? FirstSlot(s.Start)
                : s.Sing + PeriodSlots(s.Stars);
        }

        /// <summary>The whole phrase fits within the effect.</summary>
        public static bool Fits(Singer s, long j)
        {
            // The tolerance lets a phrase that ends exactly at the effect end still fit, even
            // though End comes from milliseconds.
            return SlotStart(j) + PhraseLength <= s.End + 1e-6;
        }

        /// <summary>Singer eligibility for slot <paramref name="j"/>: pause observed, in the effect window.</summary>
        public static bool Ready(Singer s, long j)
        {
            return j >= ReadySlot(s) && Fits(s, j);
        }

        /// <summary>
        /// Is an earlier phrase of the singer still sounding at slot
        /// <paramref name="j"/> and not stopped?
        /// </summary>
        public static bool InFlight(Singer s, long j)
        {
            // Only phrases that started before j and are still within their 2 slots count. A
            // phrase whose stop slot equals its start slot counts as ended.
            return s.Sing >= 0 && s.Sing < j && j - s.Sing < PhraseSlots && s.Stop != s.Sing;
        }

        /// <summary>The singer's connected component at <see cref="GroupDistance"/>; 'self' always qualifies.</summary>
        public static List<int> GroupOf(IList<Singer> all, int self)
        {
            // Breadth-first search over distance links. The group list grows while the loop walks
            // it, so members of members are included too.
            List<int> group = new List<int> { self };
            bool[] inGroup = new bool[all.Count];
            inGroup[self] = true;
            for (int k = 0; k < group.Count; k++)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    if (!inGroup[i] && Vector3.Distance(all[group[k]].Pos, all[i].Pos) <= GroupDistance)
                    {
                        inGroup[i] = true;
                        group.Add(i);
                    }
                }
            }
            return group;
        }

        /// <summary>
        /// Strongest singer of the party (most stars, then lowest id), by
        /// index.
        /// </summary>
        public static int LeaderOf(IList<Singer> all, List<int> group)
        {
            int lead = group[0];
            foreach (int i in group)
            {
                Singer candidate = all[i];
                Singer leader = all[lead];
                // Ties in stars are broken by the lowest id, so every client picks the same leader
                // from the same data.
                if (candidate.Stars > leader.Stars || (candidate.Stars == leader.Stars && candidate.Id < leader.Id))
                {
                    lead = i;
                }
            }
            return lead;
        }

        /// <summary>
        /// Whether the singer starts a phrase at slot <paramref name="j"/>: the
        /// phrase fits the effect, the pause is over, no other party member's
        /// phrase is in flight, and the leader is singing this slot or ready
        /// for it.
        /// </summary>
        public static bool ShouldStart(IList<Singer> all, int self, long j, out string why)
        {
            Singer s = all[self];
            if (!Fits(s, j))
            {
                why = "effect ends";
                return false;
            }
            // Each singer keeps its own pause even when the leader is ready for slot j.
            if (j < ReadySlot(s))
            {
                why = "pause";
                return false;
            }
            List<int> group = GroupOf(all, self);
            foreach (int i in group)
            {
                if (i != self && InFlight(all[i], j))
                {
                    why = "group phrase in progress";
                    return false;
                }
            }
            int lead = LeaderOf(all, group);
            // Followers only sing in slots the leader also takes or may take. This keeps a party
            // in step without extra messages.
            if (lead != self && all[lead].Sing != j && !Ready(all[lead], j))
            {
                why = "waits for the leader";
                return false;
            }
            why = null;
            return true;
        }

        /// <summary>
        /// Owner tick: stops a phrase the singer can no longer sing, and
        /// declares the next slot when the party agrees.
        /// </summary>
        internal static void OwnerTick(Character c, SE_Wine se)
        {
            // Only the skald effect has a choir. Without a network instance there is no shared world
            // time.
            if (se.m_jokeKind != (int)JokeEffect.Skald || ZNet.instance == null)
            {
                return;
            }
            ZDO z = JokeFxState.OwnZdo(c);
            if (z == null)
            {
                return;
            }
            Player me = (Player)c;
            double now = ZNet.instance.GetTimeSeconds();

            // A phrase in progress is stopped when the singer can no longer sing.
            int inFlight = z.GetInt(JokeFxState.KeySing, -1);
            string refusal;
            // Stops a phrase only while it is sounding, and only once. The stop key then matches
            // the slot, and later ticks skip this branch.
            if (inFlight >= 0 && now >= SlotStart(inFlight)
                && now < SlotStart(inFlight) + PhraseLength
                && z.GetInt(JokeFxState.KeySingStop, -1) != inFlight
                && !CanSing(me, out refusal))
            {
                z.Set(JokeFxState.KeySingStop, inFlight);
                PhrasesInterrupted++;
                LastRefusal = refusal;
                WinemakingPlugin.Log.LogInfo($"skald: {me.GetPlayerName()} stopped phrase at slot {inFlight} ({refusal})");
                return;
            }

            // Declare no more than DecideLead ahead, and once per slot.
            long j = NextSlot(now);
            // The decision waits until the slot is at most DecideLead away. The check on inFlight
            // keeps a slot that is already declared from being declared again.
            if (SlotStart(j) - now > DecideLead || inFlight == j)
            {
                return;
            }

            List<Singer> all = Gather(me, z, now, out int self);
            if (!ShouldStart(all, self, j, out string why))
            {
                // Logs only when the reason changes, so waiting on every tick does not flood the
                // log.
                if (LastWait != why)
                {
                    LastWait = why;
                    WinemakingPlugin.Log.LogInfo($"skald: {me.GetPlayerName()} waits at slot {j} ({why})");
                }
                return;
            }

            // A singer who cannot sing now skips the slot.
            if (!CanSing(me, out string mute))
            {
                if (LastRefusal != mute)
                {
                    LastRefusal = mute;
                    WinemakingPlugin.Log.LogInfo($"skald: {me.GetPlayerName()} skips slot {j} ({mute})");
                }
                return;
            }

            // Writing the slot to the ZDO is the whole declaration. Other clients read it through
            // their own Gather.
            z.Set(JokeFxState.KeySing, (int)j);
            PhrasesDeclared++;
            LastWait = "";
            WinemakingPlugin.Log.LogInfo($"skald: {me.GetPlayerName()} (stars {JokeFxState.Stars(z)}) sings at slot {j}, world time {SlotStart(j):F1}, group of {GroupOf(all, self).Count}");
        }

        /// <summary>
        /// Singers with an active skald effect; the local singer is read from
        /// <paramref name="myZdo"/>.
        /// </summary>
        private static List<Singer> Gather(Player me, ZDO myZdo, double now, out int self)
        {
            List<Singer> all = new List<Singer>();
            self = -1;
            long nowMs = (long)(now * 1000.0);
            foreach (JokeWineFx fx in JokeWineFx.Instances)
            {
                ZDO z = fx != null ? fx.Zdo : null;
                bool mine = fx != null && fx.Owner == me;
                if (mine)
                {
                    // For the local player the ZDO passed in is read, not the component's own ZDO,
                    // so this tick reads the ZDO it writes to.
                    z = myZdo;
                }
                // Skips non-skald effects and effects that have expired by now.
                if (z == null || z.GetInt(JokeFxState.KeyFx, 0) != (int)JokeEffect.Skald || z.GetLong(JokeFxState.KeyEnd, 0) <= nowMs)
                {
                    continue;
                }
                if (mine)
                {
                    self = all.Count;
                }
                all.Add(FromZdo(z, fx.PlayerId, fx.transform.position));
            }
            if (self < 0)
            {
                // The local singer is always in the list.
                self = all.Count;
                all.Add(FromZdo(myZdo, me.GetPlayerID(), me.transform.position));
            }
            return all;
        }

        /// <summary>Snapshot from a skald effect ZDO.</summary>
        public static Singer FromZdo(ZDO z, long id, Vector3 pos)
        {
            return new Singer
            {
                Id = id,
                Pos = pos,
                Stars = JokeFxState.Stars(z),
                // Times are stored in whole milliseconds, so every client
                // computes slots from the same value.
                Start = z.GetLong(JokeFxState.KeyStart, 0) / 1000.0,
                End = z.GetLong(JokeFxState.KeyEnd, 0) / 1000.0,
                Sing = z.GetInt(JokeFxState.KeySing, -1),
                Stop = z.GetInt(JokeFxState.KeySingStop, -1)
            };
        }

        /// <summary>
        /// Part index per singer: within each chorus (singers chained within
        /// <see cref="GroupDistance"/>), singers ordered by id take the parts
        /// round-robin.
        /// </summary>
        public static Dictionary<long, int> AssignParts(IList<Singer> singers)
        {
            int n = singers.Count;
            int[] group = new int[n];
            // Union-find with path halving. Parts are grouped by the same 8 m chaining rule that
            // GroupOf uses.
            int Find(int x) { while (group[x] != x) { group[x] = group[group[x]]; x = group[x]; } return x; }
            for (int i = 0; i < n; i++) group[i] = i;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (Vector3.Distance(singers[i].Pos, singers[j].Pos) <= GroupDistance)
                    {
                        group[Find(i)] = Find(j);
                    }
                }
            }
            Dictionary<int, List<Singer>> groups = new Dictionary<int, List<Singer>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(i);
                List<Singer> members;
                if (!groups.TryGetValue(root, out members))
                {
                    groups[root] = members = new List<Singer>();
                }
                members.Add(singers[i]);
            }
            Dictionary<long, int> parts = new Dictionary<long, int>();
            foreach (List<Singer> g in groups.Values)
            {
                // Sorting by id gives every client the same order within a chorus. Parts then
                // repeat once the chorus is larger than PartCount.
                g.Sort((a, b) => a.Id.CompareTo(b.Id));
                for (int k = 0; k < g.Count; k++)
                {
                    parts[g[k].Id] = k % PartCount;
                }
            }
            return parts;
        }

        /// <summary>
        /// The voices heard at one listener: only singers within
        /// <see cref="Hearing"/> of it, nearest <see cref="MaxVoices"/> at most.
        /// </summary>
        public static HashSet<long> Audible(Vector3 listener, IList<Singer> singers)
        {
            List<Singer> near = new List<Singer>();
            foreach (Singer s in singers)
            {
                if (Vector3.Distance(listener, s.Pos) <= Hearing)
                {
                    near.Add(s);
                }
            }
            // Only singers within Hearing are sorted, and only the first MaxVoices ids are
            // returned. Equal distances may come out in any order.
            near.Sort((a, b) => Vector3.Distance(listener, a.Pos).CompareTo(Vector3.Distance(listener, b.Pos)));
            HashSet<long> heard = new HashSet<long>();
            for (int k = 0; k < near.Count && k < MaxVoices; k++)
            {
                heard.Add(near[k].Id);
            }
            return heard;
        }

        /// <summary>One singer's snapshot: id, position and the phrase fields the buff ZDO carries.</summary>
        public struct Singer
        {
            public long Id;
            public Vector3 Pos;
            public int Stars;
            public double Start;
            public double End;
            public int Sing;
            public int Stop;
        }
    }
}
