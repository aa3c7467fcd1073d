using System;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Planting
{
    /// <summary>
    /// Reads and writes per-slot trellis state. The fields live on the trellis's own
    /// ZDO, one key per field and slot.
    /// </summary>
    internal struct VineSlotState
    {
        public const int SlotCount = 2;
        /// <summary>
        /// Written into the ZDO with every slot write, under KVersion.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>Share of the first growth after which a cutting counts as young.</summary>
        public const float YoungAt = 0.4f;

        public string Variety;            // empty = nothing planted in this side
        public long PlantTime;
        public long RipeTime;
        public bool Matured;              // true once harvested at least once; false during the first growth
        public int Yield;                 // bunches this harvest drops
        public bool Native;
        public bool Refundable;           // should digging this up (not harvesting) return the cutting
        public long Planter;              // player ID of whoever planted it
        public long Request;              // the planting client's request id

        public bool IsEmpty
        {
            // Clear writes an empty string, so an empty or unset variety both mean an empty side.
            get { return string.IsNullOrEmpty(Variety); }
        }

        public GrapeVariety GetVariety()
        {
            return IsEmpty ? null : GrapeVariety.ById(Variety);
        }

        /// <summary>
        /// Computed, never stored, so the stage always follows the game clock.
        /// </summary>
        public VineStage StageAt(long now)
        {
            // A stored id that no longer resolves to a variety is shown as empty, even though its
            // keys remain.
            if (IsEmpty || GetVariety() == null)
                return VineStage.Empty;
            if (now >= RipeTime)
                return VineStage.Ripe;
            if (!Matured)
            {
                // A ripe time at or before the plant time counts as fully grown, which avoids a
                // division by zero.
                double fraction = RipeTime <= PlantTime
                    ? 1.0 : (now - PlantTime) / (double)(RipeTime - PlantTime);
                // With YoungAt 0.4, a vine 10 days from ripe stays a cutting for the first 4 days.
                if (fraction < YoungAt)
                    return VineStage.Cutting;
                return VineStage.Young;
            }
            return VineStage.Harvested;
        }

        // ---- time ----

        /// <summary>
        /// The server's world time, the same for every peer; 0 where there is no ZNet.
        /// </summary>
        public static long Now
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L; }
        }

        /// <summary>How long a number of game days lasts, in ticks.</summary>
        public static long DaysToTicks(float days)
        {
            float dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            // Negative days are clamped to 0; for example, 2 days of 1800 s is 3600 s, or
            // 36,000,000,000 ticks.
            return (long)(Math.Max(0.0, days) * dayLength * TimeSpan.TicksPerSecond);
        }

        // ---- storage ----

        private static int[] Keys(string name)
        {
            int[] keys = new int[SlotCount];
            for (int i = 0; i < SlotCount; i++)
                keys[i] = (name + i).GetStableHashCode();
            return keys;
        }

        public static VineSlotState Read(ZDO zdo, int slot)
        {
            // Absent keys read as defaults, so an unplanted side reads as empty without ever being
            // written.
            return new VineSlotState
            {
                Variety = zdo.GetString(KVariety[slot], ""),
                PlantTime = zdo.GetLong(KPlant[slot], 0L),
                RipeTime = zdo.GetLong(KRipe[slot], 0L),
                Matured = zdo.GetBool(KMatured[slot], false),
                Yield = zdo.GetInt(KYield[slot], 0),
                Native = zdo.GetBool(KNative[slot], false),
                Refundable = zdo.GetBool(KRefund[slot], false),
                Planter = zdo.GetLong(KPlanter[slot], 0L),
                Request = zdo.GetLong(KRequest[slot], 0L),
            };
        }

        public static void Write(ZDO zdo, int slot, VineSlotState s)
        {
            // Set on every write, so any trellis that has been planted carries the format number.
            zdo.Set(KVersion, FormatVersion, false);
            zdo.Set(KVariety[slot], s.Variety ?? "");
            zdo.Set(KPlant[slot], s.PlantTime);
            zdo.Set(KRipe[slot], s.RipeTime);
            zdo.Set(KMatured[slot], s.Matured);
            zdo.Set(KYield[slot], s.Yield, false);
            zdo.Set(KNative[slot], s.Native);
            zdo.Set(KRefund[slot], s.Refundable);
            zdo.Set(KPlanter[slot], s.Planter);
            zdo.Set(KRequest[slot], s.Request);
        }

        public static void Clear(ZDO zdo, int slot)
        {
            // All fields are written back to their defaults instead of being removed, and that
            // also bumps the revision peers watch.
            Write(zdo, slot, new VineSlotState());
        }

        public override string ToString()
        {
            if (IsEmpty)
                return "empty";
            return Variety + " planted=" + PlantTime + " ripe=" + RipeTime + " matured=" + Matured
                + " yield=" + Yield + " native=" + Native + " refund=" + Refundable;
        }

        /// <summary>Remaining time, in seconds; 0 when already ripe.</summary>
        public double SecondsToRipe(long now)
        {
            // Clamped to 0 so a vine past ripe never shows a negative time.
            return Math.Max(0L, RipeTime - now) / (double)TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Whether the ground at the position lies in the vine's own biome. Checked once,
        /// at planting; the result then travels with the vine.
        /// </summary>
        public static bool IsNativeAt(GrapeVariety v, Vector3 position)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // A bit-mask test, so a variety whose Biome sets several flags is native in any of
            // them; with no world generator it is never native.
            return wg != null && (wg.GetBiome(position) & v.Biome) != 0;
        }

        private static readonly int[] KVariety = Keys("wm_vine_variety");
        private static readonly int[] KPlant = Keys("wm_vine_planted");
        private static readonly int[] KRipe = Keys("wm_vine_ripe");
        private static readonly int[] KMatured = Keys("wm_vine_matured");
        private static readonly int[] KYield = Keys("wm_vine_yield");
        private static readonly int[] KNative = Keys("wm_vine_native");
        private static readonly int[] KRefund = Keys("wm_vine_refund");
        private static readonly int[] KPlanter = Keys("wm_vine_planter");
        private static readonly int[] KRequest = Keys("wm_vine_request");
        public static readonly int KVersion = "wm_trellis_version".GetStableHashCode();
    }
}
