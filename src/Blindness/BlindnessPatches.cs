using HarmonyLib;

namespace Winemaking.Features.Blindness
{
    /// <summary>Attaches the blindness overlay when the hud wakes up.</summary>
    [HarmonyPatch]
    internal static class BlindnessPatches
    {
        /// <summary>
        /// Each new hud gets its own overlay; Instance then points to the overlay of the latest
        /// hud.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Hud), "Awake")]
        private static void HudAwake(Hud __instance) => BlindnessOverlay.Attach(__instance);
    }
}
