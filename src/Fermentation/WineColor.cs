using UnityEngine;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation;

// the colour palette of the wine ← the composition of the barrel:
// the geometric mean of the fruit juice colours weighted by their count (log space — juice doesn't add
// up linearly) → the nearest colour of a small fixed palette.
internal static class WineColor
{
    // fallback palette index for invalid compositions
    public const int Neutral = 10;

    public static readonly Color[] Palette =
    {
        new(0.80f, 0.74f, 0.36f), // 0 light yellow
        new(0.86f, 0.62f, 0.16f), // 1 yellow-gold
        new(0.74f, 0.42f, 0.12f), // 2 amber
        new(0.78f, 0.34f, 0.20f), // 3 pink-orange
        new(0.74f, 0.36f, 0.30f), // 4 pink
        new(0.60f, 0.08f, 0.14f), // 5 wine red
        new(0.40f, 0.05f, 0.14f), // 6 garnet
        new(0.44f, 0.10f, 0.30f), // 7 raspberry red
        new(0.30f, 0.07f, 0.32f), // 8 dark purple
        new(0.20f, 0.08f, 0.32f), // 9 violet
        new(0.56f, 0.32f, 0.18f), // 10 copper
        new(0.54f, 0.44f, 0.20f), // 11 olive gold
    };

    // the geometric mean (Σ nᵢ·ln cᵢ / Σ nᵢ; 0.02 = the floor of each channel) over the ingredients of the
    // given validated counts, the nearest colour from the palette in RGB space (ties go
    // to the lower index)
    public static int Index(int[] counts)
    {
        // Also guards the division by n below: invalid counts never reach it.
        if (!WineRecipe.IsValidCounts(counts))
            return Neutral;
        float n = 0f;
        Vector3 logSum = default;
        foreach (Fruit f in Fruit.All)
        {
            int w = counts[f.Index];
            // Zero and negative counts add nothing, neither weight nor colour.
            if (w <= 0) continue;
            n += w;
            // The 0.02 floor keeps Log finite for a zero channel; without it one black channel
            // would pull the mean to 0.
            logSum.x += w * Mathf.Log(Mathf.Max(0.02f, f.Juice.r));
            logSum.y += w * Mathf.Log(Mathf.Max(0.02f, f.Juice.g));
            logSum.z += w * Mathf.Log(Mathf.Max(0.02f, f.Juice.b));
        }

        // Example: 1 fruit with r 0.8 and 1 with r 0.2 give exp((ln0.8+ln0.2)/2) = 0.4, not the
        // linear 0.5.
        Color mean = new(
            Mathf.Exp(logSum.x / n),
            Mathf.Exp(logSum.y / n),
            Mathf.Exp(logSum.z / n));
        int best = Neutral;
        float bestD = float.MaxValue;
        for (int i = 0; i < Palette.Length; i++)
        {
            Color c = Palette[i];
            float d = (c.r - mean.r) * (c.r - mean.r)
                + (c.g - mean.g) * (c.g - mean.g)
                + (c.b - mean.b) * (c.b - mean.b);
            // Strict less-than keeps the first of equally near colours, so ties go to the lower
            // index.
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }
        return best;
    }

    // the index of the colour from the stored properties of the wine; -1 = unreadable ("winemaking.wine.*")
    public static int Index(System.Collections.Generic.Dictionary<string, string> custom)
    {
        if (custom == null)
            return -1;
        // Reads the counts stored under the "winemaking.wine." prefix; any failure reads as -1,
        // not Neutral.
        if (!FruitCounts.TryRead(custom, WineData.Prefix, true, int.MaxValue, out int[] c, out _))
            return -1;
        return WineRecipe.IsValidCounts(c) ? Index(c) : -1;
    }

    /// <summary>
    /// Out-of-range indices, including -1, show the Neutral colour.
    /// </summary>
    public static Color Of(int index) =>
        Palette[index >= 0 && index < Palette.Length ? index : Neutral];
}
