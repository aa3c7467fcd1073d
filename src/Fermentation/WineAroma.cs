using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// The aroma notes a wine's line shows. The notes come from the fruits (weighted by their
    /// counts) and the additives of the mix; the batch varies which of them are picked, and
    /// sometimes adds a stray note, so a note line hints at the mix without giving the recipe away.
    /// The same mix and batch always give the same notes.
    /// </summary>
    internal static class WineAroma
    {
        /// <summary>The notes that have texts ($winemaking_wine_note_*); a fruit's note is one of these.</summary>
        public static readonly string[] Pool =
        {
            "berry", "herbal", "smoky", "spicy", "fresh", "honey", "floral", "forest", "sour", "tart", "sweet", "musty",
        };

        /// <summary>How many notes of the mix a line shows at most.</summary>
        private const int Picked = 2;
        /// <summary>An additive is a few things among dozens of fruits, but its note is strong.</summary>
        private const int AdditiveWeight = 3;

        public static string[] Notes(int[] counts, int[] adds, long batch)
        {
            var weights = new SortedDictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < counts.Length && i < Fruit.All.Length; i++)
            {
                if (counts[i] > 0) Add(weights, Fruit.All[i].Note, counts[i]);
            }
            if (adds != null)
            {
                for (int i = 0; i < adds.Length && i < Additive.All.Length; i++)
                {
                    if (adds[i] > 0 && Additive.All[i].Note != null) Add(weights, Additive.All[i].Note, adds[i] * AdditiveWeight);
                }
            }
            if (weights.Count == 0) return Array.Empty<string>();

            string key = string.Join(",", weights.Select(kv => kv.Key + ":" + kv.Value))
                + "|" + batch.ToString(CultureInfo.InvariantCulture);
            var rng = new Random(key.GetStableHashCode());
            var left = weights.ToList();
            var notes = new List<string>();
            // Picked by weight, so the main fruit shows most often but not always.
            while (notes.Count < Picked && left.Count > 0)
            {
                int roll = rng.Next(left.Sum(kv => kv.Value));
                int at = 0;
                while (roll >= left[at].Value) roll -= left[at++].Value;
                notes.Add(left[at].Key);
                left.RemoveAt(at);
            }
            // On two batches of three a note that is not in the mix joins in.
            string[] stray = Pool.Where(n => !weights.ContainsKey(n)).ToArray();
            if (stray.Length > 0 && rng.Next(3) != 0) notes.Add(stray[rng.Next(stray.Length)]);
            // Sorted, so the order does not tell which note is the strongest.
            notes.Sort(StringComparer.Ordinal);
            return notes.ToArray();
        }

        /// <summary>The notes' tokens, joined for the "Aroma notes: $1" line.</summary>
        public static string Text(IEnumerable<string> notes) =>
            string.Join(", ", notes.Select(n => "$winemaking_wine_note_" + n));

        private static void Add(IDictionary<string, int> weights, string note, int weight)
        {
            weights.TryGetValue(note, out int w);
            weights[note] = w + weight;
        }
    }
}
