/*
 * Harmony hooks that reroute the game's item tooltips, pickup and hover text, consumption,
 * inventory updates and loading through LoreItems whenever the item is a recipe book or craft
 * note. Other items return early or fall through unchanged. Titles and descriptions come from
 * LoreTooltip, reading a book goes through Lore.Learn, and craft notes in the local inventory are
 * passed to CraftJournal. After loading, variants are recomputed; ItemStyle setup recolours covers
 * and ribbons; and ObjectDB Awake reasserts a stack size of one.
 */
using HarmonyLib;
using UnityEngine;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// Patches for recipe books and craft notes: titles, tooltips, pickup messages, reading,
    /// the craft journal and variant fix-ups. Every hook acts only on these items.
    /// </summary>
    [HarmonyPatch]
    internal static class LorePatches
    {
        /// <summary>
        /// Reads the tooltip's private anchor and fixed position so that only the title changes,
        /// while the placement stays where the game set it.
        /// </summary>
        private static readonly AccessTools.FieldRef<UITooltip, UnityEngine.RectTransform> TooltipAnchor =
            AccessTools.FieldRefAccess<UITooltip, UnityEngine.RectTransform>("m_anchor");
        private static readonly AccessTools.FieldRef<UITooltip, Vector2> TooltipPosition =
            AccessTools.FieldRefAccess<UITooltip, Vector2>("m_fixedPosition");

        /// <summary>
        /// The low priority runs this after normal-priority postfixes, so the lore title replaces
        /// theirs. The existing body text is passed back unchanged.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        private static void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (tooltip == null || !LoreItems.IsLore(item)) return;
            string title = LoreItems.IsBook(item) ? LoreTooltip.BookTitle(item) : LoreTooltip.NoteTitle(item);
            tooltip.Set(title, tooltip.m_text, TooltipAnchor(tooltip), TooltipPosition(tooltip));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void GetTooltip(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Appended tooltips are skipped so the lore text is not inserted a second time.
            if (appending || !LoreItems.IsLore(item) || __result == null) return;
            bool book = LoreItems.IsBook(item);
            var desc = book ? LoreItems.BookDesc : LoreItems.NoteDesc;
            string extra = book ? LoreTooltip.BookText(item) : LoreTooltip.NoteText(item);
            // If the description token is still present, the lore text replaces it in place.
            // Otherwise the text goes on top, followed by a newline, ahead of the vanilla tooltip.
            int at = __result.IndexOf(desc, System.StringComparison.Ordinal);
            __result = at >= 0
                ? __result.Substring(0, at) + extra + __result.Substring(at + desc.Length)
                : extra + "\n" + __result;
        }

        // --- Picking up: the message names the book or note by its title ---

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ShowPickupMessage")]
        private static bool ShowPickupMessage(Character __instance, ItemDrop.ItemData item, int amount)
        {
            // Returning false skips the vanilla message, so only the title line below is shown.
            if (!LoreItems.IsLore(item)) return true;
            string title = LoreItems.IsBook(item) ? LoreTooltip.BookTitle(item) : LoreTooltip.NoteTitle(item);
            __instance.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$msg_added")
                    + " " + title, amount, item.GetIcon());
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "GetHoverName")]
        private static void DropHoverName(ItemDrop __instance, ref string __result)
        {
            if (__instance != null && LoreItems.IsLore(__instance.m_itemData))
                __result = LoreItems.IsBook(__instance.m_itemData)
                    ? LoreTooltip.BookTitle(__instance.m_itemData)
                    : LoreTooltip.NoteTitle(__instance.m_itemData);
        }

        // The world prompt names the book or note by its title as well.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        private static void DropHoverText(ItemDrop __instance, ref string __result)
        {
            if (__instance == null || !LoreItems.IsLore(__instance.m_itemData)) return;
            string title = LoreItems.IsBook(__instance.m_itemData)
                ? LoreTooltip.BookTitle(__instance.m_itemData)
                : LoreTooltip.NoteTitle(__instance.m_itemData);

            // The first line holds the item's name and is replaced by the title; the rest is kept.
            int nl = __result.IndexOf('\n');
            __result = title + (nl >= 0 ? __result.Substring(nl) : "");
        }

        // --- Reading ---

        /// <summary>Books are never food.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "CanConsumeItem")]
        private static void CanConsumeItem(ItemDrop.ItemData item, ref bool __result)
        {
            // Only turns true into false. Notes and all other items keep the vanilla answer.
            if (__result && LoreItems.IsBook(item)) __result = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static bool ConsumeItem(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning false skips vanilla consumption, so a book is never used up. The false
            // result tells the caller that nothing was consumed.
            if (!LoreItems.IsBook(item)) return true;
            __result = false;
            // Only the local player learns a recipe. Other players return silently.
            if (__instance != Player.m_localPlayer) return false;

            var wine = LoreItems.BookWine(item);
            if (wine == null)
            {
                __instance.Message(MessageHud.MessageType.Center, "$winemaking_lore_book_unreadable");
                return false;
            }

            // The name is localised before Learn so both messages can use it.
            string name = Localization.instance.Localize(wine.Recipe.NameToken);
            // Learn returns true only for a recipe this player did not know yet. Otherwise the
            // already-known message is shown.
            if (Lore.Learn(__instance, wine))
            {
                WinemakingPlugin.Log.LogInfo("lore: " + __instance.GetPlayerName() + " read the recipe of " + wine.Id);
                __instance.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$winemaking_lore_msg_learned", name));
            }
            else
                __instance.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$winemaking_lore_msg_known", name));
            return false;
        }

        // --- The journal: craft notes found in the inventory ---

        /// <summary>Marks the craft notes in the local player's inventory as found.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static void InventoryChanged(Inventory __instance)
        {
            var player = Player.m_localPlayer;
            // Only the local player's own inventory counts, not chests or other containers.
            if (player == null || __instance != player.GetInventory()) return;

            // The list is created only when a craft note is found, so most inventory changes
            // allocate nothing.
            System.Collections.Generic.List<string> found = null;
            foreach (var item in __instance.GetAllItems())
                if (LoreItems.IsNote(item))
                {
                    var n = LoreItems.NoteOf(item);
                    if (n != null && n.Craft) (found ?? (found = new System.Collections.Generic.List<string>())).Add(n.Id);
                }

            // The find is logged only when MarkFound reports success.
            if (found != null && CraftJournal.MarkFound(player, found))
                WinemakingPlugin.Log.LogInfo("lore: craft notes found by " + player.GetPlayerName() + ": " + CraftJournal.Raw(player));
        }

        // --- Loading ---

        // Variants are fixed up after either Load overload.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage))]
        private static void InventoryLoad(Inventory __instance) => FixVariants(__instance);

        /// <summary>
        /// The second Load overload takes an extra flag. Both end in the same variant fix.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage), typeof(bool))]
        private static void InventoryLoadOld(Inventory __instance) => FixVariants(__instance);

        private static void FixVariants(Inventory inv)
        {
            // Non-lore items are left untouched.
            foreach (var item in inv.GetAllItems())
                if (LoreItems.IsLore(item)) LoreItems.FixVariant(item);
        }

        /// <summary>Recolours book covers and note ribbons whenever the item style is set up.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStyle), "Setup")]
        private static void ItemStyleSetup(ItemStyle __instance, int style)
        {
            if (__instance == null) return;
            // The ItemStyle sits only on the front cover, so the recolour fans out to every
            // BookCover under the same parent: back, front and spine. A ribbon carries its own
            // ItemStyle and is recoloured alone.
            if (__instance.TryGetComponent<BookCover>(out _) && __instance.transform.parent != null)
                foreach (var c in __instance.transform.parent.GetComponentsInChildren<BookCover>())
                    c.Apply(style);
            else if (__instance.TryGetComponent(out NoteRibbon note))
                note.Apply(style);
        }

        // Runs last, so that stack sizes changed by other plugins are reset.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ObjectDBAwake() => LoreItems.EnforceStackSize();
    }
}
