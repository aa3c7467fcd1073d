using System;
using System.Collections.Generic;

namespace Winemaking.Features.JokeWines;

/// <summary>
/// Timing and variant choice of the fart voice. It depends only on the seed and uses no random
/// generator or game state. That makes the schedule testable, and every client draws the same
/// chain for the same seed.
/// </summary>
internal static class JokeSchedule
{
    /// <summary>The first report follows three to six seconds after the wine takes.</summary>
    public const double FartFirstMin = 3;
    public const double FartFirstMax = 6;
    public const string FartPrefix = "wine_fart_";

    // Names that count as special from two and from three stars on.
    public static readonly string[] SpecialFromStar2 = { "wine_fart_1", "wine_fart_9" };
    public static readonly string[] SpecialFromStar3 = { "wine_fart_8" };
    public const double SpecialChanceStar2 = 0.25;
    public const double SpecialChanceStar3 = 0.35;
    public const int SpecialSpacing = 3;

    public struct FartPick
    {
        public int Variant;   // -1 without variants or an empty list
        public bool Special;  // drawn from the special pool
    }

    /// <summary>The gaps between reports shrink by half a second per star. The longest gap is
    /// twice the shortest.</summary>
    public static double FartGapMin(int stars) => 5.0 - 0.5 * JokeFxState.ClampStars(stars);
    public static double FartGapMax(int stars) => 2.0 * FartGapMin(stars);

    /// <summary>Ten percent louder per star.</summary>
    public static float FartVolumeScale(int stars) => 1f + 0.1f * JokeFxState.ClampStars(stars);

    /// <summary>
    /// A value in [0, 1) that is the same on every machine for the same seed, index and channel.
    /// Channel and index enter through different multipliers before the mixing so that nearby
    /// triples do not correlate.
    /// </summary>
    public static double Unit(int seed, int index, int channel)
    {
        // The multiplications must wrap. A checked context would throw here instead of giving the
        // same bits on every machine.
        unchecked
        {
            var x = seed * unchecked((int)0x9E3779B9) ^ index * unchecked((int)0x85EBCA77) ^ channel * unchecked((int)0xC2B2AE3D);
            var a = (x ^ (int)((uint)x >> 16)) * unchecked((int)0x7FEB352D);
            var b = (a ^ (int)((uint)a >> 15)) * unchecked((int)0x846CA68B);
            var c = b ^ (int)((uint)b >> 16);
            // Keeps the low 24 bits and divides by 2^24. The result is exact in a double and
            // always below 1.
            return (c & 0x00FFFFFF) / 16777216.0;
        }
    }

    /// <summary>
    /// The time of the i-th report. The first comes three to six seconds after the start, and
    /// each later one follows after a gap set by the star level.
    /// </summary>
    public static double FartTime(int seed, double start, int i, int stars = 0)
    {
        // A unit value of 0.5 puts the first report at start + 4.5 s.
        var t = start + FartFirstMin + (FartFirstMax - FartFirstMin) * Unit(seed, 0, 1);
        // Gap k uses index k on channel 1, so time i costs i steps. At three stars each gap lies
        // between 3.5 and 7 s.
        for (var k = 1; k <= i; k++)
            t += FartGapMin(stars) + (FartGapMax(stars) - FartGapMin(stars)) * Unit(seed, k, 1);
        return t;
    }

    /// <summary>Whether a name is in either special pool.</summary>
    public static bool IsSpecial(string name) =>
        Array.IndexOf(SpecialFromStar2, name) >= 0 || Array.IndexOf(SpecialFromStar3, name) >= 0;

    /// <summary>Whether a name is special and unlocked at this star level.</summary>
    public static bool IsSpecialAt(string name, int stars) =>
        (stars >= 2 && Array.IndexOf(SpecialFromStar2, name) >= 0) ||
        (stars >= 3 && Array.IndexOf(SpecialFromStar3, name) >= 0);

    /// <summary>
    /// Below two stars there are no specials at all.
    /// </summary>
    public static double SpecialChance(int stars) => stars >= 3 ? SpecialChanceStar3 : stars == 2 ? SpecialChanceStar2 : 0;

    /// <summary>
    /// A replayable choice of the i-th report's variant. Specials come at the level's chance,
    /// with at least two plain reports between them. Each pool avoids an immediate repeat.
    /// The choice works on indices rather than names, so lists without specials work the same.
    /// </summary>
    public static FartPick FartChoose(int seed, int i, int stars, IReadOnlyList<string> names)
    {
        // A null list counts as empty.
        var total = names?.Count ?? 0;
        if (total == 0) return new FartPick { Variant = -1 };
        stars = JokeFxState.ClampStars(stars);

        var normal = new List<int>();
        var special = new List<int>();
        for (var k = 0; k < total; k++)
        {
            if (!IsSpecial(names[k])) normal.Add(k);
            else if (IsSpecialAt(names[k], stars)) special.Add(k);
        }
        // If every name is special, all of them are treated as plain and no specials are drawn.
        if (normal.Count == 0)
        {
            special.Clear();
            for (var k = 0; k < total; k++) normal.Add(k);
        }

        var chance = SpecialChance(stars);
        var last = -1;
        var lastSpecial = -1;
        // A count of 2 passes the special test from the very first report.
        var untilSpecial = 2; // the first report may already be special
        var pick = new FartPick { Variant = -1 };
        // Replays the chain from report 0 every time, since each pick depends on the ones before
        // it. Any client reaches the same result for the same seed and index.
        for (var n = 0; n <= i; n++)
        {
            var wantsSpecial = special.Count > 0 && untilSpecial >= 2 &&
                               Unit(seed, n, 3) < chance;
            var chosen = wantsSpecial ? PickExcluding(special, lastSpecial, Unit(seed, n, 2))
                                      : PickExcluding(normal, last, Unit(seed, n, 2));
            // After a special, untilSpecial is 0 and must count back up to 2 before the next one.
            if (wantsSpecial) { lastSpecial = chosen; untilSpecial = 0; }
            else untilSpecial++;
            last = chosen;
            pick = new FartPick { Variant = chosen, Special = wantsSpecial };
        }
        return pick;
    }

    private static int PickExcluding(List<int> pool, int exclude, double u)
    {
        var at = pool.IndexOf(exclude);
        // With one entry, or nothing to exclude, any slot may be picked. The modulo keeps the
        // index in range.
        if (pool.Count <= 1 || at < 0) return pool[(int)(u * pool.Count) % pool.Count];
        // The pick is drawn from one slot fewer, then shifted past the excluded one. For example,
        // with four entries and the excluded one at 1, n = 1 becomes slot 2.
        var n = (int)(u * (pool.Count - 1)) % (pool.Count - 1);
        return pool[n >= at ? n + 1 : n];
    }
}
