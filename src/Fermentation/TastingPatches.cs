using HarmonyLib;
using UnityEngine;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// What a wine item shows: its tooltip, the name the journal allows, the bottle's colour and
    /// a stack size of one. Every hook acts only on wine items.
    /// </summary>
    [HarmonyPatch]
    internal static class TastingPatches
    {
        private static readonly AccessTools.FieldRef<UITooltip, RectTransform> TooltipAnchor =
            AccessTools.FieldRefAccess<UITooltip, RectTransform>("m_anchor");
        private static readonly AccessTools.FieldRef<UITooltip, Vector2> TooltipPosition =
            AccessTools.FieldRefAccess<UITooltip, Vector2>("m_fixedPosition");

        /// <summary>Level, portions, age, aroma and (when known) the effect, after the description.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (WineItems.Is(item)) __result += WineText.Tooltip(item);
        }

        /// <summary>The tooltip's title: the wine's name once the journal knows it.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        private static void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (tooltip == null || !WineItems.Is(item)) return;
            tooltip.Set(WineText.DisplayName(item), tooltip.m_text, TooltipAnchor(tooltip), TooltipPosition(tooltip));
        }

        /// <summary>A bottle lying in the world is named the same way.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "GetHoverName")]
        private static void DropHoverName(ItemDrop __instance, ref string __result)
        {
            if (__instance != null && WineItems.Is(__instance.m_itemData))
                __result = WineText.DisplayName(__instance.m_itemData);
        }

        /// <summary>The bottle's glass takes the colour of the wine inside.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStyle), "Setup")]
        private static void ItemStyleSetup(ItemStyle __instance, int style)
        {
            if (__instance != null && __instance.TryGetComponent(out WineGlass glass)) glass.Apply(style);
        }

        // Runs last, so that stack sizes changed by other plugins are reset.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ObjectDBAwake() => WineItems.EnforceStackSize("ObjectDB.Awake");
    }
}
