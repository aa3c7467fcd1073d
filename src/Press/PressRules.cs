/*
 * Fixed limits for loading the press, and the check that decides whether the additives in a load
 * may be pressed with its fruit.
 */
namespace Winemaking.Features.Press
{
    internal static class PressRules
    {
        public const int Capacity = 36;
        public const int Slots = 8;
        public const int FruitsPerAdditive = 6;
        public const int MaxAdditives = 6;
        public const int MaxAdditiveKinds = 2;
        public static readonly int[] BatchSizes = { 12, 24, 36 };

        /// <summary>
        /// A valid batch is exactly 12, 24 or 36 fruits; any other total fails, including totals in
        /// between.
        /// </summary>
        public static bool IsBatchSize(int total) => total == 12 || total == 24 || total == Capacity;

        /// <summary>
        /// Integer division: 24 fruits need 4 additives, 36 need 6, and 13 need 2.
        /// </summary>
        public static int AdditivesFor(int fruits) => fruits / FruitsPerAdditive;

        // Additives are optional; when present they must match the batch size and be split evenly across at most two kinds.
        public static AdditiveProblem CheckAdditives(int fruits, int[] adds)
        {
            int total = AdditiveCounts.Total(adds);
            // A load with no additives always passes, even when the fruit total is not a batch
            // size.
            if (total == 0)
            {
                return AdditiveProblem.None;
            }
            // The kind limit is tested before the count, so three kinds report Kinds even when the
            // total is also wrong.
            if (AdditiveCounts.Kinds(adds) > MaxAdditiveKinds)
            {
                return AdditiveProblem.Kinds;
            }
            if (!IsBatchSize(fruits) || total != AdditivesFor(fruits))
            {
                return AdditiveProblem.Count;
            }
            // Every nonzero count must equal the first one: for 36 fruits, 3 and 3 pass, while 4
            // and 2 return Halves; a single kind always passes.
            int first = -1;
            foreach (var n in adds)
            {
                if (n > 0)
                {
                    if (first < 0)
                    {
                        first = n;
                    }
                    else if (n != first)
                    {
                        return AdditiveProblem.Halves;
                    }
                }
            }
            return AdditiveProblem.None;
        }
    }
}
