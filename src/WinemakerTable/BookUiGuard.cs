using System;
using HarmonyLib;
using Winemaking.Ui;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// The game's own windows stay out of the book: the menu and the inventory are declined while the
/// book is up rather than layered over it, and the hotkey bar only redraws its icons meanwhile.
/// </summary>
[HarmonyPatch]
internal static class BookUiGuard
{
    /// <summary>
    /// The delegate is bound once, because the method is not public.
    /// </summary>
    private static readonly Action<HotkeyBar, Player> UpdateIcons =
        AccessTools.MethodDelegate<Action<HotkeyBar, Player>>(
            AccessTools.Method(typeof(HotkeyBar), "UpdateIcons"));

    /// <summary>
    /// Returning false skips the game's Show, so the menu never opens over the book.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    private static bool MenuShow() => !BookUi.Guarding;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    private static bool InventoryShow() => !BookUi.Guarding;

    /// <summary>
    /// While the book is up the bar's own update is skipped and only its icons are redrawn for the
    /// local player.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HotkeyBar), "Update")]
    private static void HotkeyBarUpdate(HotkeyBar __instance, ref bool __runOriginal)
    {
        // If another prefix has already cancelled the original, leave it alone. The bar is also
        // untouched while the book is closed.
        if (!__runOriginal || !BookUi.Guarding) return;
        __runOriginal = false;
        UpdateIcons(__instance, Player.m_localPlayer);
    }
}
