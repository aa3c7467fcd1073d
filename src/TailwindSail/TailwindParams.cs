/*
 * Holds the Tailwind sail settings as one object: per-level boost and headwind percentages, gust
 * strength and length, and the overall cap. Validated clamps these in place and returns the same
 * instance.
 */
using UnityEngine;

namespace Winemaking.Features.TailwindSail
{
    /// Tailwind sail configuration.
    internal sealed class TailwindParams
    {
        public const float MaxGustSeconds = 30f;
        public const float MinHeadwindVsOars = 100f;
        public const float MaxHeadwindVsOars = 300f;

        public bool Enabled = true;
        public readonly float[] BoostPercent = { 4f, 6f, 8f, 10f };
        public float GustPercent = 10f;
        public float GustSpecialPercent = 20f;
        public float GustSeconds = 2f;
        public float MaxPercent = 30f;
        public readonly float[] HeadwindVsOarsPercent = { 105f, 109f, 113f, 115f };

        /// Keeps configured values inside their valid ranges; a value that is not a number becomes the lower bound.
        public TailwindParams Validated()
        {
            // There are four levels: index 0 is the young wine and 1 to 3 are the star counts.
            // Boosts are kept in 0..100 and headwind shares in 100..300, so 350 becomes 300.
            for (int level = 0; level < 4; level++)
            {
                BoostPercent[level] = Clamp(BoostPercent[level], 0f, MinHeadwindVsOars);
                HeadwindVsOarsPercent[level] = Clamp(HeadwindVsOarsPercent[level], MinHeadwindVsOars, MaxHeadwindVsOars);
            }
            GustPercent = Clamp(GustPercent, 0f, MinHeadwindVsOars);
            GustSpecialPercent = Clamp(GustSpecialPercent, 0f, MinHeadwindVsOars);
            GustSeconds = Clamp(GustSeconds, 0f, MaxGustSeconds);
            MaxPercent = Clamp(MaxPercent, 0f, MinHeadwindVsOars);
            return this;
        }

        /// <summary>
        /// NaN is checked first because every comparison with NaN is false, so it would otherwise
        /// pass through unchanged.
        /// </summary>
        private static float Clamp(float v, float min, float max) =>
            float.IsNaN(v) ? min : v < min ? min : v > max ? max : v;
    }
}
