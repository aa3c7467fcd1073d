/*
 * Adds a TailwindSailCloth component to each ship right after its Awake. It skips headless
 * instances and ships that already carry one.
 */
using HarmonyLib;
using Winemaking.Core;

namespace Winemaking.Features.TailwindSail
{
    [HarmonyPatch]
    internal static class TailwindSailClothPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static void ShipAwake(Ship __instance)
        {
            if (!Visuals.IsHeadless && __instance.GetComponent<TailwindSailCloth>() == null)
            {
                __instance.gameObject.AddComponent<TailwindSailCloth>();
            }
        }
    }
}
