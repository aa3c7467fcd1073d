/*
 * Builds a view of one press from either its networked ZDO fields or its slot inventory, and
 * writes or clears the fields of a running batch. Read picks one path: version 1 data goes to
 * ReadLegacy, a nonzero batch id means a batch is pressing and is read from the ZDO, and otherwise
 * ReadSlots derives Empty, Loading or Done from the items. Properties such as Total, Room and
 * CanStart are computed from Counts and Adds through PressRules. WriteBatch and ClearBatch stamp
 * version 2, so later reads skip the legacy path.
 */
using System;
using System.Collections.Generic;

namespace Winemaking.Features.Press
{
    // The press state as read from its ZDO (a running batch) or its slots (loading or done).
    internal sealed class PressSnapshot
    {
        public const int DataVersion = 2;
        public const int LegacyDataVersion = 1;

        /// <summary>
        /// Field ids are stable hashes of fixed names, so every peer reads and writes the same ZDO
        /// entries.
        /// </summary>
        internal static readonly int KeyVersion = "winemaking_press_ver".GetStableHashCode();
        internal static readonly int KeyWork = "winemaking_press_work".GetStableHashCode();
        internal static readonly int KeyRequired = "winemaking_press_required".GetStableHashCode();
        internal static readonly int KeyPortions = "winemaking_press_portions".GetStableHashCode();
        internal static readonly int KeyBatch = "winemaking_press_batch".GetStableHashCode();
        internal static readonly int KeyMix = "winemaking_press_mix".GetStableHashCode();
        internal static readonly int KeyAdds = "winemaking_press_add".GetStableHashCode();
        internal static readonly int KeyCrafter = "winemaking_press_crafter".GetStableHashCode();
        internal static readonly int KeyCrafterName = "winemaking_press_craftername".GetStableHashCode();
        internal static readonly int KeyLegacyPhase = "winemaking_press_phase".GetStableHashCode();

        public PressPhase Phase;
        public float Work;
        public float Required;
        public int Portions;
        public long Batch;
        public long CrafterId;
        /// <summary>
        /// Set when a running batch or a finished vessel's data cannot be fully trusted; the
        /// snapshot is still returned as read.
        /// </summary>
        public bool BadData;
        /// <summary>
        /// Counts stacks in the slots, not units; any stack, foreign or not, turns an empty press
        /// into Loading.
        /// </summary>
        public int Items;
        public readonly int[] Counts = new int[Fruit.Count];
        public readonly int[] Adds = AdditiveCounts.New();
        public string CrafterName = "";
        /// <summary>
        /// Holds the mix entries TryParseMix could not map, so that WriteBatch writes them back
        /// unchanged.
        /// </summary>
        public string UnknownMix = "";
        /// <summary>
        /// Names of slot items that are neither fruit, additive nor vessel; any entry blocks
        /// CanStart.
        /// </summary>
        public readonly List<string> Foreign = new List<string>();

        public int Total => FruitCounts.Total(Counts);

        /// <summary>
        /// Clamped ratio: Work 15 of Required 10 gives 1, and Required 0 gives 0 instead of
        /// dividing by zero.
        /// </summary>
        public float Progress => Required > 0f ? Math.Min(1f, Math.Max(0f, Work / Required)) : 0f;

        public bool IsEmpty => Phase == PressPhase.Empty;

        public bool CanLoad => Phase == PressPhase.Empty || Phase == PressPhase.Loading;

        public int AdditiveTotal => AdditiveCounts.Total(Adds);

        /// <summary>
        /// Never negative: a total of 30 leaves 6, while an over-full 40 leaves 0.
        /// </summary>
        public int Room => Math.Max(0, PressRules.Capacity - Total);

        public AdditiveProblem AdditiveProblem => PressRules.CheckAdditives(Total, Adds);

        public bool CanStart =>
            Phase == PressPhase.Loading && Foreign.Count == 0 && PressRules.IsBatchSize(Total) && AdditiveProblem == AdditiveProblem.None;

        public static int VersionOf(ZDO zdo) => zdo == null ? 0 : zdo.GetInt(KeyVersion, 0);

        public static PressSnapshot Read(ZDO zdo, Inventory slots)
        {
            var s = new PressSnapshot();
            // Without a ZDO the slots are not read, and the snapshot keeps its defaults.
            if (zdo == null)
            {
                return s;
            }
            // Only version 1 takes the legacy path; any other version, including none, continues
            // below.
            if (VersionOf(zdo) == LegacyDataVersion)
            {
                ReadLegacy(zdo, s);
                return s;
            }
            s.Batch = zdo.GetLong(KeyBatch, 0L);
            // A nonzero batch id is what marks a running batch, and the slots are ignored in that
            // case.
            if (s.Batch != 0L)
            {
                s.Phase = PressPhase.Pressing;
                s.Work = zdo.GetFloat(KeyWork, 0f);
                s.Required = zdo.GetFloat(KeyRequired, 0f);
                s.Portions = zdo.GetInt(KeyPortions, 0);
                s.CrafterId = zdo.GetLong(KeyCrafter, 0L);
                s.CrafterName = zdo.GetString(KeyCrafterName, "");
                // If the mix fails to parse, Counts stay zero, so Total is 0 and the batch-size
                // test sets BadData.
                if (FruitCounts.TryParseMix(zdo.GetString(KeyMix, ""), out var counts, out var unknown))
                {
                    Array.Copy(counts, s.Counts, s.Counts.Length);
                    s.UnknownMix = unknown;
                }
                var addsOk = AdditiveCounts.TryParseMix(zdo.GetString(KeyAdds, ""), out var adds);
                if (addsOk)
                {
                    Array.Copy(adds, s.Adds, s.Adds.Length);
                }
                // Unknown fruit names, a non-batch total, fewer than one portion, or unparsable or
                // rule-breaking additives each mark the data bad.
                s.BadData = s.UnknownMix.Length > 0 || !PressRules.IsBatchSize(s.Total) || s.Portions < 1 || !addsOk
                    || s.AdditiveProblem != AdditiveProblem.None;
                return s;
            }
            ReadSlots(slots, s);
            return s;
        }

        static void ReadSlots(Inventory slots, PressSnapshot s)
        {
            if (slots == null)
            {
                return;
            }
            foreach (var item in slots.GetAllItems())
            {
                s.Items++;
                // A vessel means the press is Done, and its must data replaces any fruit or
                // additives counted from earlier stacks.
                if (VesselItem.Is(item))
                {
                    s.Phase = PressPhase.Done;
                    if (MustData.TryRead(item, out var must, out _))
                    {
                        Array.Copy(must.Counts, s.Counts, s.Counts.Length);
                        Array.Copy(must.Adds, s.Adds, s.Adds.Length);
                        s.Portions = must.Portions;
                        s.Batch = must.Batch;
                    }
                    else
                    {
                        // Unreadable must data leaves any earlier counts in place and flags the
                        // snapshot.
                        s.BadData = true;
                    }
                    continue;
                }
                var fruit = Fruit.Of(item);
                var additive = fruit == null ? Additive.Of(item) : null;
                if (fruit != null)
                {
                    // After a vessel has been seen, loose fruit and additives are no longer
                    // counted, but foreign items still are.
                    if (s.Phase != PressPhase.Done)
                    {
                        s.Counts[fruit.Index] += item.m_stack;
                    }
                }
                else if (additive != null)
                {
                    if (s.Phase != PressPhase.Done)
                    {
                        s.Adds[additive.Index] += item.m_stack;
                    }
                }
                else
                {
                    s.Foreign.Add(item.m_shared.m_name);
                }
            }
            if (s.Phase == PressPhase.Done)
            {
                // Done reports full progress: Work and Required of 1 give a Progress of 1.
                s.Work = s.Required = 1f;
                return;
            }
            if (s.Items > 0)
            {
                s.Phase = PressPhase.Loading;
            }
        }

        static void ReadLegacy(ZDO zdo, PressSnapshot s)
        {
            // Version 1 data holds the phase as an int and one key per fruit; this path reads no
            // additives or crafter.
            s.Phase = (PressPhase)zdo.GetInt(KeyLegacyPhase, 0);
            foreach (var fruit in Fruit.Legacy)
            {
                s.Counts[fruit.Index] = Math.Max(0, zdo.GetInt(fruit.LegacyPressKey, 0));
            }
            s.Work = zdo.GetFloat(KeyWork, 0f);
            s.Required = zdo.GetFloat(KeyRequired, 0f);
            s.Portions = zdo.GetInt(KeyPortions, 0);
            s.Batch = zdo.GetLong(KeyBatch, 0L);
            // A stored phase outside Empty..Done falls back to Loading when any fruit was counted,
            // and to Empty otherwise.
            if (s.Phase < PressPhase.Empty || s.Phase > PressPhase.Done)
            {
                s.Phase = s.Total > 0 ? PressPhase.Loading : PressPhase.Empty;
            }
        }

        public void WriteBatch(ZDO zdo)
        {
            zdo.Set(KeyVersion, DataVersion, false);
            zdo.Set(KeyBatch, Batch);
            // The mix string re-appends UnknownMix, so unrecognized entries survive a
            // read-then-write round trip.
            zdo.Set(KeyMix, FruitCounts.ToMix(Counts, UnknownMix));
            zdo.Set(KeyAdds, AdditiveCounts.ToMix(Adds));
            zdo.Set(KeyWork, Work);
            zdo.Set(KeyRequired, Required);
            zdo.Set(KeyPortions, Portions, false);
            zdo.Set(KeyCrafter, CrafterId);
            zdo.Set(KeyCrafterName, CrafterName ?? "");
        }

        public static void ClearBatch(ZDO zdo)
        {
            zdo.Set(KeyVersion, DataVersion, false);
            // A zero batch id makes the next Read fall through to the slots.
            zdo.Set(KeyBatch, 0L);
            zdo.Set(KeyMix, "");
            zdo.Set(KeyAdds, "");
            zdo.Set(KeyWork, 0f);
            zdo.Set(KeyRequired, 0f);
            zdo.Set(KeyPortions, 0, false);
            zdo.Set(KeyCrafter, 0L);
            zdo.Set(KeyCrafterName, "");
        }

        // Changes whenever the press should look different.
        public string VisualKey() => $"{(int)Phase}|{FruitCounts.ToMix(Counts, "")}|{Portions}|{Work:F2}";

        public string Describe()
        {
            var foreign = Foreign.Count > 0 ? " foreign=" + string.Join(",", Foreign) : "";
            var unknown = UnknownMix.Length > 0 ? " unknown=" + UnknownMix : "";
            var adds = AdditiveTotal > 0 ? " adds=[" + AdditiveCounts.Spec(Adds) + "]" : "";
            return $"{Phase} total={Total} [{FruitCounts.Spec(Counts)}]{adds}{unknown}{foreign} work={Work:F1}/{Required:F0} portions={Portions} batch={Batch:X}";
        }
    }
}
