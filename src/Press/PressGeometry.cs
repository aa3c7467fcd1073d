using UnityEngine;

namespace Winemaking.Features.Press
{
    /// <summary>
    /// Dimensions of the press: the vat's radii and heights, its staves and floor planks,
    /// and the steps up to it.
    /// </summary>
    internal static class PressGeometry
    {
        /// <summary>
        /// Inner radius is 0.15 under the outer one, the thickness of the staves.
        /// </summary>
        public const float OuterR = 1.95f, InnerR = 1.8f;
        public const float FloorY = 0.25f, RimY = 1.05f;
        public const int Staves = 40;
        public const float FloorR = 1.86f;
        public const int FloorPlanks = 9;
        public const float FloorSeam = 0.007f;
        public const float WorkRadius = 1.6f;
        public const float StepRise = 0.2625f, StepDepth = 0.5f, StairWidth = 1.1f, StairLength = 2;
        public static Vector3 StepCenter(int i)
        {
            // Step 0 is against the vat and tallest; each step outward sits half a rise lower and
            // one depth further out, so step 0 is centred at 0.39 high and 2.19 out.
            return new Vector3(0, (3 - i) * StepRise / 2, OuterR - 0.02f + (i + 0.5f) * StepDepth + 0.01f);
        }

        // Each step outward is one `StepRise` lower.
        public static Vector3 StepSize(int i) { return new Vector3(StairWidth, (3 - i) * StepRise, 0.52f); }
        public static readonly Vector3 StepInsideCenter = new Vector3(0, 0.4f, InnerR - 0.22f);
        public static readonly Vector3 StepInsideSize = new Vector3(1f, 0.3f, StepDepth - 0.1f);

        public static readonly Vector3 VesselSpot = new Vector3(0.15f, 0.55f, InnerR - 0.22f);
    }
}
