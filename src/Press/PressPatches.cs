using HarmonyLib;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Press;

[HarmonyPatch]
internal static class PressPatches
{
    /// <summary>Don't destroy a vat full of work — take the fruits out first.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    private static void CanBeRemoved(Piece __instance, ref bool __result)
    {
        // Only further restricts the result: a piece already refused stays refused, and a disabled
        // vat does not block removal.
        if (__result && __instance.TryGetComponent<PressVat>(out PressVat vat) && vat.enabled && !vat.IsEmptyForRemoval)
            __result = false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnJump")]
    private static void OnJump(Player __instance)
    {
        // Only the local player's jumps are tracked, so each client scores its own movement.
        if (__instance == Player.m_localPlayer) PressMotion.OnLocalJump(__instance);
    }

    /// <summary>Report no ground info where a vat covers the point.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
    private static void GetGroundInfo(ref Vector3 point, ref bool __result)
    {
        // Returns early when the lookup already failed or no vat exists, skipping the loop.
        if (!__result || PressVat.Instances.Count == 0) return;
        foreach (PressVat vat in PressVat.Instances)
        {
            // Null entries are skipped, because a destroyed Unity object can still be left in the
            // list.
            if (vat != null && vat.CoversGround(point)) { __result = false; return; }
        }
    }

    /// <summary>Append the vessel's contents to the tooltip of a vessel of must.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static void GetTooltip(ItemDrop.ItemData item, ref string __result)
    {
        // Other items keep their tooltip unchanged.
        if (VesselItem.Is(item))
            __result += VesselItem.TooltipSuffix(item);
    }
}
