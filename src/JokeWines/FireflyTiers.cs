using System;
using System.Collections.Generic;

namespace Winemaking.Features.JokeWines;

/// <summary>
/// Levels of the firefly effect by wine stars. This holds the caps for each form, the spawn rates
/// and the sizes. It also decides how one client's budget is shared among nearby effects.
/// </summary>
internal static class FireflyTiers
{
    public const float SpiralEvery = 1.4f;
    public const int SpiralCount = 12;
    public const float SpiralMinSpeed = 1.2f;

    /// <summary>Never more opaque than this, the same at every level — size does the growing.</summary>
    public const float MaxAlpha = 0.95f;

    /// <summary>Fireflies one client draws across all nearby effects.</summary>
    public const int ClientBudget = 300;

    /// <summary>Never thinner than this: sparse is a note in the corner of the eye, empty is an oversight.</summary>
    public const int Floor = 12;

    /// <summary>
    /// In metres. Effects farther away get a cap of zero and draw nothing.
    /// </summary>
    public const float Visible = 60f;

    /// <summary>Reduced motion halves the cloud for the whole client as well.</summary>
    public const float ReducedFactor = 0.5f;

    // ---- tiers -----------------------------------------------------------------

    // Per level, from 0 to MaxStars stars.
    public static readonly int[] Cap = { 45, 60, 75, 90 };
    /// <summary>
    /// These tables are indexed by Tier, 0 to MaxStars, so each needs MaxStars + 1 entries.
    /// </summary>
    public static readonly int[] PairCap = { 0, 0, 12, 12 };
    public static readonly int[] SpiralCap = { 0, 0, 0, 18 };
    public static readonly float[] Rate = { 9f, 11f, 13f, 15f };
    public static readonly float[] RatePerMeter = { 3f, 3.5f, 4f, 4.5f };
    public static readonly float[] PairEvery = { 0f, 0f, 0.7f, 0.5f };
    public static readonly float[] Size = { 1f, 1.15f, 1.3f, 1.5f };

    public static int Tier(int stars) => JokeFxState.ClampStars(stars);

    /// <summary>The level's cap for the main cloud, without pairs and spiral.</summary>
    public static int MainCap(int stars) => Cap[Tier(stars)] - PairCap[Tier(stars)] - SpiralCap[Tier(stars)];

    /// <summary>Halves a count under reduced motion, rounded.</summary>
    private static int Scaled(int n, bool reduced) => reduced ? (int)(n * ReducedFactor + 0.5f) : n;

    /// <summary>An effect's own cap at its level. Under reduced motion every cap, the budget and
    /// the floor go through the same scaler.</summary>
    public static int PersonalCap(int stars, bool reduced) => Scaled(Cap[Tier(stars)], reduced);
    public static int Budget(bool reduced) => Scaled(ClientBudget, reduced);

    /// <summary>
    /// Shares out this client's budget. First every visible effect gets up to its <see cref="Floor"/>,
    /// nearest first. Then the rest is handed out up to each cap, again nearest first.
    /// <para>
    /// A pure rule on pure inputs, so every client computes the same numbers; only what is served locally
    /// — the other players' bursts — differs by where this one stands, and that is the point.
    /// </para>
    /// </summary>
    /// <param name="distances">Every nearby effect's distance, own one included.</param>
    /// <param name="stars">The same players' levels, in the same order.</param>
    /// <param name="reduced">Reduced motion: half the cloud.</param>
    /// <returns>Each effect's allowance, with <c>allowance[i] / Cap[Tier(stars[i])]</c> its intensity.</returns>
    public static int[] Allocate(IList<float> distances, IList<int> stars, bool reduced)
    {
        var n = distances.Count;
        var allowance = new int[n];
        var cap = new int[n];
        var nearestFirst = new List<int>(n);
        for (var i = 0; i < n; i++)
        {
            // Beyond Visible the cap is 0, so neither pass gives that effect anything.
            cap[i] = distances[i] <= Visible ? PersonalCap(stars[i], reduced) : 0;
            nearestFirst.Add(i);
        }
        // Nearest first, so what hits the budget hits the ones you are not here for.
        nearestFirst.Sort((a, b) =>
        {
            // Equal distances fall back to the index, which makes the order total. List.Sort is
            // not stable, and without a tiebreak clients could order ties differently.
            var byDistance = distances[a].CompareTo(distances[b]);
            return byDistance != 0 ? byDistance : a.CompareTo(b);
        });

        var left = Budget(reduced);
        var floor = Scaled(Floor, reduced);

        // First every caster up to its floor — no player is left in the dark by several others — and
        // only then the rest, again nearest first. Handing out caps in one pass lets five nearby 3-stars
        // swallow a 1-star entirely: the whole budget but a remainder that scales to nothing.
        foreach (var i in nearestFirst)
        {
            // The floor never exceeds the effect's own cap and stops once the budget is spent.
            var share = Math.Min(Math.Min(cap[i], floor), left);
            allowance[i] += share;
            left -= share;
        }
        foreach (var i in nearestFirst)
        {
            // Tops up to the cap only. Whatever budget is left after this pass stays unused.
            var grant = Math.Min(cap[i] - allowance[i], left);
            allowance[i] += grant;
            left -= grant;
        }
        return allowance;
    }

    /// <summary>
    /// Splits one effect's allowance between the main cloud, the pairs and the spiral, in
    /// proportion to the level's caps.
    /// </summary>
    public static void Split(int stars, int allowance,
        out int main, out int pairs, out int spiral)
    {
        var t = Tier(stars);
        // Integer division rounds down, and the remainder goes to main. At three stars with 45
        // allowed: pairs 6, spiral 9, main 30.
        pairs = PairCap[t] * allowance / Cap[t];
        spiral = SpiralCap[t] * allowance / Cap[t];
        main = allowance - pairs - spiral;
    }

    /// <summary>0–1 of how full the level's cloud is.</summary>
    public static float Intensity(int stars, int allowance) =>
        allowance <= 0 ? 0 : Math.Min(1f, (float)allowance / Cap[Tier(stars)]);
}
