/*
 * Builds the tooltip titles and bodies for lore books and notes, localizing each token through the
 * game's Localization and wrapping parts in color and italic rich-text tags. Book and note items
 * are resolved through LoreItems; when that yields nothing, the text falls back to an unreadable
 * message plus the raw id if there is one. The helpers below feed BookText with the batch header,
 * the per-fruit and per-additive lines, and an effect summary computed from a temporary WineData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// Видимые свойства книги и записки: тексты для тултипа.
    /// </summary>
    internal static class LoreTooltip
    {
        /// <summary>
        /// The words fill the token's placeholders in order.
        /// </summary>
        private static string L(string token, params string[] words) => Localization.instance.Localize(token, words);

        /// <summary>Имя книги: вино мира (записка — своё название).</summary>
        public static string BookTitle(ItemDrop.ItemData item)
            => L("$winemaking_lore_book_title",
                LoreItems.BookWine(item) is { } w ? L(w.Recipe.NameToken) : "? ? ?");

        /// <summary>Имя записки: «Записка о X» (рецепт — своё название).</summary>
        public static string NoteTitle(LoreNote? n)
            => n == null ? L("$winemaking_lore_note")
               : !n.Craft ? L("$winemaking_lore_note_title_wine", L(n.Wine.Recipe.NameToken))
               : L("$winemaking_lore_note_title_craft", L(n.TitleToken));

        /// <summary>
        /// A note that cannot be resolved reaches the null branch and gets the generic title.
        /// </summary>
        public static string NoteTitle(ItemDrop.ItemData item) => NoteTitle(LoreItems.NoteOf(item));

        /// <summary>Полный текст книги: эпиграф, состав, добавки, эффект молодого вина.</summary>
        public static string BookText(ItemDrop.ItemData item)
        {
            WineLore? w = LoreItems.BookWine(item);
            // For an unresolvable book, a red warning is shown, and the raw recipe id is added in
            // grey only when RecipeIdOf finds one.
            if (w == null)
            {
                string? id = LoreItems.RecipeIdOf(item);
                return "<color=#ff6060>" + L("$winemaking_lore_book_unreadable") + "</color>"
                       + (id != null ? "\n<color=#aaaaaa>" + id + "</color>" : "");
            }
            var b = new StringBuilder();
            if (w.EpigraphToken != null) b.Append("<i>").Append(L(w.EpigraphToken)).Append("</i>\n\n");
            b.Append(L(BatchToken(w.Batch))).Append(':');
            foreach (string line in CompositionLines(w)) b.Append("\n  ").Append(line);
            // The additive section appears only when AdditiveCounts.Any reports a nonzero count.
            if (Press.AdditiveCounts.Any(w.Adds))
            {
                b.Append('\n').Append(L("$winemaking_press_tt_additives")).Append(':');
                foreach (string line in AdditiveLines(w)) b.Append("\n  ").Append(line);
            }
            // Only a batch of 12 gets the extra grey line; 24 and 36 do not.
            if (w.Batch == 12) b.Append("\n<color=#aaaaaa>").Append(L("$winemaking_lore_double")).Append("</color>");
            // The effect is computed at zero stars, with one effect per line.
            b.Append("\n\n").Append(L("$winemaking_lore_effect_young")).Append(":\n")
                .Append(EffectText(w, 0, "\n"));
            // Without a local player, the book always shows the read hint instead of the known
            // mark.
            bool known = Player.m_localPlayer != null && Lore.Knows(Player.m_localPlayer, w);
            b.Append("\n\n").Append(known
                ? "<color=#ffd24a>" + L("$winemaking_lore_book_known") + "</color>"
                : "<color=#aaaaaa>" + L("$winemaking_lore_book_read_hint") + "</color>");
            return b.ToString();
        }

        /// <summary>Полный текст записки.</summary>
        public static string NoteText(ItemDrop.ItemData item)
        {
            LoreNote? n = LoreItems.NoteOf(item);
            if (n == null)
            {
                string? id = LoreItems.NoteIdOf(item);
                return "<color=#ff6060>" + L("$winemaking_lore_note_unreadable") + "</color>"
                       + (id != null ? "\n<color=#aaaaaa>" + id + "</color>" : "");
            }
            var b = new StringBuilder();
            b.Append(L(n.TextToken));
            // Craft notes and wine notes get different footer hints.
            b.Append("\n\n<color=#aaaaaa>")
                .Append(L(n.Craft ? "$winemaking_lore_note_hint_craft" : "$winemaking_lore_note_hint"))
                .Append("</color>");
            return b.ToString();
        }

        // --- помощники -------------------------------------------------------

        /// <summary>Токен заголовка состава по размеру партии (12, 24 или 36).</summary>
        public static string BatchToken(int batch)
        {
            // Any value other than 24 or 36, including 0, falls through to the 12 header.
            switch (batch)
            {
                case 36: return "$winemaking_lore_for36";
                case 24: return "$winemaking_lore_for24";
                default: return "$winemaking_lore_for12";
            }
        }

        /// <summary>Строки состава: плод и его количество.</summary>
        public static IEnumerable<string> CompositionLines(WineLore w)
            => Fruit.All
                .Where(f => w.Counts[f.Index] > 0)
                .Select(f => L(f.NameToken) + " <color=orange>×" + w.Counts[f.Index] + "</color>");

        /// <summary>Строки добавок: добавка и её количество.</summary>
        public static IEnumerable<string> AdditiveLines(WineLore w)
            => Additive.All
                .Where(a => w.Adds[a.Index] > 0)
                .Select(a => L(a.NameToken) + " <color=orange>×" + w.Adds[a.Index] + "</color>");

        /// <summary>Текст эффекта вина заданной звёздности, строки через separator.</summary>
        public static string EffectText(WineLore w, int stars, string separator)
        {
            // The stars come from the caller and the parameters from the current config, so the
            // listed effects follow configured values rather than fixed ones.
            var data = new Fermentation.WineData
            {
                Recipe = w.Recipe,
                Stars = stars,
                Params = Fermentation.WineParams.FromConfig(),
            };
            // Copies only the overlapping length, so a shorter or longer lore array neither throws
            // nor overruns, and the remaining slots keep WineData's defaults.
            Array.Copy(w.Counts, data.Counts, Math.Min(data.Counts.Length, w.Counts.Length));
            string text = Localization.instance.Localize(Fermentation.WineText.EffectLines(data));
            // Trims each line and drops blank ones before joining; e.g. "A\n  B\n" with separator
            // ", " becomes "A, B".
            return string.Join(separator, text.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
        }

        /// <summary>Токен рода вина: шуточное, особое или доброе.</summary>
        public static string KindToken(WineLore w)
        {
            // Any kind other than Joke or Special is shown as good.
            switch (w.Recipe.Kind)
            {
                case Fermentation.WineKind.Joke: return "$winemaking_book_kind_joke";
                case Fermentation.WineKind.Special: return "$winemaking_book_kind_special";
                default: return "$winemaking_book_kind_good";
            }
        }
    }
}
