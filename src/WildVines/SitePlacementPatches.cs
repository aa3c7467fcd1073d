/*
 * Hooks ZoneSystem.PlaceLocations and ZNetView.Awake so SitePlacement sees what a location's
 * placement creates. The prefix passes Begin's result through Harmony's __state, and the postfix
 * calls End only when collecting began.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Winemaking.Features.WildVines
{
    /// <summary>Collects the ZNetViews a location's placement instantiates (stage 2 and ghost alike).</summary>
    [HarmonyPatch]
    internal static class SitePlacementPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static void PlaceLocationsPrefix(ZoneSystem __instance, Vector2s zoneID, out bool __state)
            => __state = SitePlacement.Begin(__instance, zoneID);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static void PlaceLocationsPostfix(ZoneSystem __instance, Vector2s zoneID,
            ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects, object clearAreas, bool __state)
        {
            // clearAreas arrives as object and is cast with as, so a value that is not an IList
            // becomes null and no clear areas are added.
            if (__state) SitePlacement.End(__instance, zoneID, mode, spawnedObjects, clearAreas as System.Collections.IList);
        }

        /// <summary>
        /// When PlaceLocations throws, the postfix never runs; stop collecting here instead.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
        private static void PlaceLocationsFinalizer(Exception __exception)
        {
            if (__exception != null) SitePlacement.Abort();
        }

        /// <summary>
        /// Every woken view is passed on, and SitePlacement keeps it only while collecting.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static void NetViewAwake(ZNetView __instance) => SitePlacement.OnNetViewAwake(__instance);
    }
}
