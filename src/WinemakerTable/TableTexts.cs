/*
 * Supplies the English and Russian strings for the winemaker's table piece, its hover text and
 * messages, the recipe book and note items, the book screen and biome names. Add stores the two
 * caller-owned dictionaries and then writes every entry through T. T adds the "winemaking_" prefix
 * to each key, so "table_piece" becomes the key behind the piece's "$winemaking_table_piece" name.
 * Markers such as $1 and $2 are left in the text for the displaying code to fill positionally.
 */
using System.Collections.Generic;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// English and Russian texts for the table piece and its interface.
    /// </summary>
    internal static class TableTexts
    {
        /// <summary>
        /// These are the caller's dictionaries themselves, not copies, so each T call writes
        /// straight into them. They are null until Add runs, so T must not be called before Add.
        /// </summary>
        private static Dictionary<string, string> _en, _ru;

        /// <summary>
        /// Writes each key into both languages at once, so neither table can lack a key the other
        /// has. The indexer overwrites an existing key instead of throwing, so a repeated key keeps
        /// the last text.
        /// </summary>
        private static void T(string key, string en, string ru)
        {
            _en["winemaking_" + key] = en;
            _ru["winemaking_" + key] = ru;
        }

        /// <summary>
        /// The dictionaries are assigned before any T call, because T writes through these fields.
        /// Calling Add again redirects writing to the new dictionaries.
        /// </summary>
        public static void Add(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            _en = en;
            _ru = ru;

            T("table_piece", "Winemaker's table", "Стол винодела");
            T("table_piece_desc", "A shared book of recipes: write in the wines you know, read the ones others know, and bind in the notes you find.",
                "Общая книга рецептов: впишите известные вам вина, прочитайте чужие и подшейте найденные записки.");

            // $1 and $2 are positional. Callers pass the count in the book first and the total
            // number of wines second.
            T("table_hover_count", "In the book: $1 of $2 wines", "В книге: $1 из $2 вин");
            T("table_open", "Open the book", "Открыть книгу");

            T("table_msg_written", "Recipes written into the book: $1", "Вписано рецептов: $1");
            T("table_msg_read", "You read the book: $1 new recipes in your journal", "Вы прочитали книгу: новых рецептов в журнале — $1");
            T("table_msg_inserted", "Records inserted into the book: $1", "Вложено записей: $1");
            T("table_msg_note_dup", "This note is already in the book", "Эта записка уже есть в книге");
            T("table_msg_recipe_dup", "This recipe book is already in the table", "Эта книжица уже вложена в стол");
            T("table_msg_nothing", "Nothing new for the book", "Ничего нового");
            T("table_msg_noanswer", "The table did not answer — try again", "Стол не ответил — попробуйте ещё раз");
            // Shown when the table's book holds a record this game doesn't recognise.
            T("table_msg_unknown", "The table's book does not know this record (do the players have different mods or versions?)", "Книга стола не знает такой записи (у игроков разные моды или версии?)");
            // Shown when the stored book format is newer than this code understands; the Russian
            // text says the same.
            T("table_msg_format", "This table's book was kept by a newer version of the mod: nothing can be added to it", "Книгу этого стола вела более новая версия мода — в неё ничего не добавить");
            T("table_noremove", "Can't be dismantled while the book has records", "Нельзя разобрать, пока в книге есть записи");

            T("lore_book", "Recipe", "Рецепт");
            T("lore_book_desc", "A small book with a full wine recipe.", "Книжица с полным рецептом вина.");
            T("lore_book_title", "Recipe: $1", "Рецепт: $1");
            T("lore_book_known", "You know this recipe", "Вы знаете этот рецепт");
            // The hint says reading adds the wine to the journal and keeps the book in the
            // inventory.
            T("lore_book_read_hint", "Right-click to read: the wine goes into your journal. The book stays with you.", "ПКМ — прочитать: вино попадёт в ваш журнал. Книжица останется у вас.");
            T("lore_book_unreadable", "An unreadable recipe: this wine is not in the game (was the mod that adds it removed?)", "Нечитаемый рецепт: такого вина нет в игре (удалён мод, который его добавляет?)");
            T("lore_msg_learned", "Recipe learned: $1", "Рецепт выучен: $1");
            T("lore_msg_known", "You already know this recipe: $1", "Этот рецепт вы уже знаете: $1");

            T("lore_note", "Winemaker's note", "Записка винодела");
            T("lore_note_desc", "A scrap of a winemaker's knowledge.", "Обрывок знания винодела.");
            T("lore_note_title_wine", "Winemaker's note — on “$1”", "Записка винодела — о вине «$1»");
            T("lore_note_title_craft", "Winemaker's note — “$1”", "Записка винодела — «$1»");
            T("lore_note_hint", "Put it into a winemaker's table to bind it to the wine's page.", "Вложите в стол винодела, чтобы подшить к странице вина.");
            T("lore_note_hint_craft", "Put it into a winemaker's table: it becomes a page of the book.", "Вложите в стол винодела — получится страница книги.");
            T("lore_note_unreadable", "An unreadable note (was the mod that adds it removed?)", "Нечитаемая записка (удалён мод, который её добавляет?)");
            // These three labels match the batch sizes of 12, 24 and 36 fruits named in
            // lore_double.
            T("lore_for12", "For 12 fruits", "На 12 плодов");
            T("lore_for24", "For 24 fruits", "На 24 плода");
            T("lore_for36", "For 36 fruits", "На 36 плодов");
            T("lore_double", "For 24 and 36 fruits — twice and three times as much.", "На 24 и 36 плодов — вдвое и втрое больше.");
            T("lore_effect_young", "Effect of a young wine", "Действие молодого вина");

            T("book_title", "The Winemaker's Book", "Книга винодела");
            // Nine placeholders appear out of numeric order: $8/$9 (notes) come before $6/$7
            // (recipe books) in both languages. Callers must pass values by number, not by where
            // they appear.
            T("book_stats", "Wines: $1 · You know: $2 · In the book: $3\nCraft: $4 of $5 · Notes: $8 of $9 · Recipe books: $6 of $7",
                "Вин всего: $1 · Вы знаете: $2 · В книге: $3\nРемесло: $4 из $5 · Записок: $8 из $9 · Книжиц: $6 из $7");
            T("book_bar", "$1 of $2", "$1 из $2");
            T("book_btn_write", "Write my recipes", "Вписать мои рецепты");
            T("book_btn_read", "Read the book", "Прочитать книгу");
            T("book_btn_insert", "Insert notes", "Вложить записи");
            // English uses the same text for both keys, while Russian needs "новых" and "новый"
            // here. The caller picks the key by the count.
            T("book_new", "$1 new", "$1 новых");
            T("book_new_one", "$1 new", "$1 новый");
            T("book_contents", "Contents", "Оглавление");
            T("book_craft", "The Winemaker's Craft", "Ремесло винодела");
            T("book_other_mods", "Wines of other mods", "Вина других модов");
            T("book_unknown", "? ? ?", "? ? ?");
            T("book_opens", "Can be made in: $1", "Откроется: $1");
            T("book_margins", "In the margins ($1 of $2):", "На полях ($1 из $2):");
            T("book_margins_none", "Notes bound: 0 of $1", "Подшито записок: 0 из $1");
            // $1 and $2 are filled with a writer and a day number.
            T("book_written", "Written in by $1, day $2", "Вписано: $1, день $2");
            T("book_epigraph_missing", "Recipe book not found yet", "Книжица рецепта не найдена");
            T("book_mark_read", "Not in your journal — read the book", "Нет в вашем журнале — прочитайте книгу");
            T("book_mark_write", "Only in your journal — write it in?", "Только в вашем журнале — вписать?");
            T("book_kind_good", "ordinary wine", "обычное вино");
            T("book_kind_joke", "joke wine", "шуточное вино");
            T("book_kind_special", "special wine", "особое вино");
            T("book_young", "Young", "Молодое");
            T("book_note_lies", "The note lies in: $1", "Записка лежит: $1");
            T("book_note_missing", "This page appears once its craft note is put into the table.",
                "Страница появится, когда её записку о ремесле вложат в стол.");
            // Two hint variants exist, one with $1 and $2 in the line and one with four markers.
            // The displaying code picks one and fills its markers.
            T("book_hint", "$1/$2, ←/→, wheel — turn pages · Home — contents · Esc — close",
                "$1/$2, ←/→, колесо — листать · Home — оглавление · Esc — закрыть");
            T("book_hint_pad", "$1 — turn pages · $2 — contents · $3 — choose · $4 — close",
                "$1 — листать · $2 — оглавление · $3 — выбрать · $4 — закрыть");

            // Biome keys use the lowercase biome name after "book_biome_", so the book can build a
            // key from a biome value.
            T("book_biome_meadows", "Meadows", "Луга");
            T("book_biome_blackforest", "Black Forest", "Чёрный лес");
            T("book_biome_swamp", "Swamp", "Болото");
            T("book_biome_mountain", "Mountains", "Горы");
            T("book_biome_plains", "Plains", "Равнины");
            T("book_biome_ocean", "Ocean", "Океан");
            T("book_biome_mistlands", "Mistlands", "Туманные земли");
            T("book_biome_ashlands", "Ashlands", "Пепельные земли");
            T("book_biome_deepnorth", "Deep North", "Дальний север");
        }
    }
}
