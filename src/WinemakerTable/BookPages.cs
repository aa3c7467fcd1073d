using System.Collections.Generic;
using System.Linq;

namespace Winemaking.Features.WinemakerTable
{
    // One page of the wine journal.
    internal sealed class BookPage
    {
        public PageKind Kind;
        public int Number;          // the page number, starting at 1
        public int Chapter;         // the chapter the page is listed under (-1 for craft pages)
        public string CraftId;      // for craft pages: the page's id
        public WineLore Wine;       // for wine pages

        public override string ToString() =>
            string.Format("{0}:{1}:{2}", Number, Kind, CraftId ?? Wine?.Id);
    }

    internal static class BookPages
    {
        public const int CraftChapter = -1;

        // The book's pages in reading order: title, contents, the craft pages, then every wine.
        // The count is padded to an even number so the pages pair up as spreads.
        public static List<BookPage> Build()
        {
            var pages = new List<BookPage> { new BookPage { Kind = PageKind.Title }, new BookPage { Kind = PageKind.Contents } };
            foreach (var id in Lore.CraftPages)
                pages.Add(new BookPage { Kind = PageKind.Craft, CraftId = id, Chapter = CraftChapter });
            foreach (var w in Lore.Wines)
                pages.Add(new BookPage { Kind = PageKind.Wine, Wine = w, Chapter = w.Chapter });

            // An odd count gets one blank page at the end, so the last spread is never half empty.
            if (pages.Count % 2 == 1) pages.Add(new BookPage { Kind = PageKind.Blank });

            // Numbers are assigned only after the padding, so the blank page is numbered as well,
            // starting at 1.
            for (int i = 0; i < pages.Count; i++) pages[i].Number = i + 1;
            return pages;
        }

        // The wines grouped under their chapter, in chapter order.
        public static List<KeyValuePair<int, List<WineLore>>> WineChapters() =>
            Lore.Wines.GroupBy(w => w.Chapter).OrderBy(g => g.Key)
                .Select(g => new KeyValuePair<int, List<WineLore>>(g.Key, g.ToList())).ToList();

        // The localization token for a chapter's heading.
        public static string ChapterToken(int chapter)
        {
            if (chapter == CraftChapter) return "$winemaking_book_craft";
            // Chapter 100 is a separate heading; any number outside -1, 1-7 and 100 gets an empty
            // token.
            if (chapter == Lore.ExternalChapter) return "$winemaking_book_other_mods";
            if (chapter < 1 || chapter > Lore.MaxTier) return "";
            // Chapters 1 to 7 are mapped to tiers, and each tier's biome name is the heading.
            return Lore.BiomeToken(Lore.BiomeOfTier(chapter));
        }
    }
}
