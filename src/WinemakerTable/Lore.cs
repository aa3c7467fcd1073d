using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;

namespace Winemaking.Features.WinemakerTable
{
    // The lore of the winemaker's table: the wines of the book with their epigraphs and notes, and the craft notes.
    // Other mods register their lore before the freeze; after it the registry is closed.
    internal static class Lore
    {
        // ---- the registries ----

        // The tiers of lore. The number is part of the chapters; the chapters play out in this order.
        public const int MaxTier = 7;
        public const int ExternalChapter = 100;     // after every built-in wine
        public const int MaxNotesPerWine = 6;
        public const string CraftPrefix = "craft.";
        public const string BookPageId = CraftPrefix + "book";  // the page of the book of lore itself

        /// <summary>
        /// Seq is never reset, so it grows across the whole session. Only its relative order
        /// matters.
        /// </summary>
        private static int _seq;                    // the order of AddNote calls fixes the reading order of the notes

        // The tier of a biome. 0 for a biome without a tier.
        public static int TierOf(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Mountain: return 4;
                // Two biomes share tier 5, and two share tier 7 below, so TierOf followed by
                // BiomeOfTier is not a round trip for Ocean and DeepNorth.
                case Heightmap.Biome.Plains: case Heightmap.Biome.Ocean: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: case Heightmap.Biome.DeepNorth: return 7;
                // A tier of 0 is what makes IsKnownBiome reject a biome in the Add methods.
                default: return 0;
            }
        }

        // One biome a chapter. Outside 1..MaxTier there is no biome.
        public static Heightmap.Biome BiomeOfTier(int tier)
        {
            if (tier < 1 || tier > MaxTier)
            {
                return Heightmap.Biome.None;
            }

            // TierBiomes is indexed by tier, with None at index 0. Tiers 5 and 7 map back to
            // Plains and AshLands, so Ocean and DeepNorth never come out of this method.
            return TierBiomes[tier];
        }

        // The localization token of a biome's name.
        public static string BiomeToken(Heightmap.Biome biome)
        {
            return "$winemaking_book_biome_" + biome.ToString().ToLowerInvariant();
        }

        // Does the biome have a tier.
        public static bool IsKnownBiome(Heightmap.Biome biome)
        {
            return TierOf(biome) > 0;
        }

        // ---- the final lore ----

        public static bool Frozen { get; private set; }

        // The wines of the book, in reading order: the built-in ones by chapter and recipe order, the external ones
        // after them in register order. Spoiled wines are not in the book.
        public static IReadOnlyList<WineLore> Wines => _wines;

        // All notes, without an order.
        public static IEnumerable<LoreNote> AllNotes => _notes.Values;

        // The craft notes in the order one finds them along the world.
        public static IReadOnlyList<LoreNote> CraftNotesInFindOrder => _craftByFind;

        // The craft pages: the fixed pages first, then the craft notes of other mods by tier and finding order.
        public static IReadOnlyList<string> CraftPages => _craftPages;

        // The loot containers registered by other mods.
        public static IEnumerable<string> ApiContainers => ExtraContainers;

        public static WineLore Wine(string recipeId)
        {
            return recipeId != null && _wineById.TryGetValue(recipeId, out WineLore wine) ? wine : null;
        }

        public static LoreNote Note(string noteId)
        {
            return noteId != null && _notes.TryGetValue(noteId, out LoreNote note) ? note : null;
        }

        public static int WineCount => _wines.Count;

        public static int CraftPageCount => _craftPages.Count;

        // The localization token of a note: the id with '.' replaced by '_', and an "x_" prefix for an external note.
        public static string NoteToken(string noteId, bool builtIn)
        {
            // The "x_" prefix keeps external tokens apart from built-in ones.
            return (builtIn ? "" : "x_") + noteId.Replace('.', '_');
        }

        private static bool InOwnNamespace(string noteId)
        {
            // Our notes: each built-in wine by its own number, all craft notes under craft.*.
            return noteId.StartsWith(CraftPrefix, StringComparison.Ordinal)
                || BuiltInNoteCount.Keys.Any(r => Regex.IsMatch(noteId, "^" + Regex.Escape(r) + "\\.[0-9]+$"));
        }

        private static bool CheckOpen(out string error)
        {
            error = Frozen ? "too late: lore is registered in your plugin's Awake, before the game loads prefabs" : null;
            return !Frozen;
        }

        internal static bool AddRecipeLore(string recipeId, Heightmap.Biome biome, out string error)
        {
            if (!CheckOpen(out error))
            {
                return false;
            }

            if (recipeId == null || !ExternalId.IsMatch(recipeId))
            {
                error = "bad recipe id '" + recipeId + "': lore is only for recipes of other mods (registered with RegisterWineRecipe), ids like 'mymod.cider'";
                return false;
            }

            if (!IsKnownBiome(biome))
            {
                error = string.Format("unknown biome {0} (one biome: Meadows, BlackForest, Swamp, Mountain, Plains, Ocean, Mistlands, AshLands, DeepNorth)", biome);
                return false;
            }

            if (PendingLores.Any(l => l.RecipeId == recipeId))
            {
                error = "recipe '" + recipeId + "' already has lore";
                return false;
            }

            // Only the recipe id is checked here. Whether the recipe exists and is external is
            // decided at Freeze, which warns and skips it if not.
            PendingLores.Add(new PendingLore { RecipeId = recipeId, Biome = biome });

            return true;
        }

        internal static bool AddNote(string noteId, string recipeId, bool craft, Heightmap.Biome biome, out string error)
        {
            if (!CheckOpen(out error))
            {
                return false;
            }

            if (noteId == null || !ExternalId.IsMatch(noteId))
            {
                error = "bad note id '" + noteId + "': use lowercase letters, digits and '_' with your mod's namespace, e.g. 'mymod.cider.1'";
                return false;
            }

            if (InOwnNamespace(noteId))
            {
                error = "note id '" + noteId + "' is in a namespace of Vines and Wine's own notes (<built-in wine>.<number>, craft.*)";
                return false;
            }

            // Two ids that differ only in '.' versus '_' would share one localization token, as
            // with "a.b_c" and "a_b.c", so they count as duplicates too.
            if (PendingNotes.Any(n => n.Id == noteId || NoteToken(n.Id, false) == NoteToken(noteId, false)))
            {
                error = "note id '" + noteId + "' is already registered";
                return false;
            }

            // A biome is required only for craft notes. For wine notes the biome passed in is
            // stored but not used, since the wine's own biome is copied at Freeze.
            if (craft && !IsKnownBiome(biome))
            {
                error = string.Format("unknown biome {0}", biome);
                return false;
            }

            if (!craft)
            {
                if (recipeId == null || !ExternalId.IsMatch(recipeId))
                {
                    error = "bad recipe id '" + recipeId + "': notes are only for recipes of other mods, ids like 'mymod.cider'";
                    return false;
                }
            }

            // The limit counts only the notes of THIS wine.
            if (!craft && PendingNotes.Count(n => !n.Craft && n.RecipeId == recipeId) >= MaxNotesPerWine)
            {
                error = string.Format("recipe '{0}' already has {1} notes", recipeId, MaxNotesPerWine);
                return false;
            }

            PendingNotes.Add(new PendingNote { Id = noteId, RecipeId = recipeId, Craft = craft, Biome = biome, Seq = _seq++ });

            return true;
        }

        internal static bool AddContainer(string prefab, out string error)
        {
            if (!CheckOpen(out error))
            {
                return false;
            }

            if (string.IsNullOrEmpty(prefab))
            {
                error = "no prefab name";
                return false;
            }

            // The containers form a set, so registering the same prefab twice has no further
            // effect. Freeze does not clear them.
            ExtraContainers.Add(prefab);

            return true;
        }

        // ---- finalizing ----

        // Builds the book from the recipes and the registrations, then closes the registry.
        internal static void Freeze()
        {
            if (Frozen)
            {
                return;
            }

            // The flag is set before building, so registrations made during or after this call are
            // refused by CheckOpen. A second call returns at once.
            Frozen = true;

            var wines = new List<WineLore>();
            var notes = new Dictionary<string, LoreNote>();

            // Spoiled wines are skipped here, so any lore or notes registered for them are warned
            // about and dropped below.
            foreach (var recipe in WineRecipe.All.Where(r => r.Kind != WineKind.Spoiled))
            {
                var wine = new WineLore(recipe);
                Canonical(recipe, wine);

                if (!recipe.External)
                {
                    wine.Tier = BuiltInTier(recipe);
                    wine.Biome = BiomeOfTier(wine.Tier);
                    wine.EpigraphToken = "$winemaking_lore_epi_" + recipe.TokenId;
                    wine.Chapter = wine.Tier;

                    // A built-in wine missing from BuiltInNoteCount simply gets no notes.
                    int notesGiven = BuiltInNoteCount.TryGetValue(recipe.Id, out int n) ? n : 0;
                    for (int i = 1; i <= notesGiven; i++)
                    {
                        string id = recipe.Id + "." + i;
                        var note = new LoreNote
                        {
                            Id = id,
                            Wine = wine,
                            Tier = wine.Tier,
                            Biome = wine.Biome,
                            TextToken = "$winemaking_lore_note_" + NoteToken(id, builtIn: true),
                            BuiltIn = true,
                        };
                        wine.Notes.Add(note);
                        notes[id] = note;
                    }
                }
                else
                {
                    wine.Chapter = ExternalChapter;
                }

                wines.Add(wine);
            }

            var winesById = wines.ToDictionary(w => w.Id);

            // PendingLores holds at most one entry per recipe, enforced by AddRecipeLore. An
            // external wine without lore keeps its default tier, biome and epigraph.
            foreach (var pendingLore in PendingLores)
            {
                if (!winesById.TryGetValue(pendingLore.RecipeId, out WineLore wine))
                {
                    Warn("lore of recipe '" + pendingLore.RecipeId + "' is not added: no such recipe (not registered, or dropped at the freeze — see the warning above)");
                    continue;
                }

                if (!wine.Recipe.External)
                {
                    Warn("lore of recipe '" + pendingLore.RecipeId + "' is not added: built-in recipes have their own lore");
                    continue;
                }

                // The tier is read here, before the notes below copy wine.Tier and wine.Biome.
                // Applying the lore after the notes would leave those notes with stale values.
                wine.Tier = TierOf(pendingLore.Biome);
                wine.Biome = pendingLore.Biome;
                wine.EpigraphToken = "$winemaking_lore_epi_" + wine.Recipe.TokenId;
            }

            // Ordering by Seq keeps the notes of each wine in the order AddNote was called,
            // whatever order the list is in.
            foreach (var pendingNote in PendingNotes.Where(n => !n.Craft).OrderBy(n => n.Seq))
            {
                if (!winesById.TryGetValue(pendingNote.RecipeId, out WineLore wine))
                {
                    Warn("note '" + pendingNote.Id + "' is not added: no such recipe '" + pendingNote.RecipeId + "' (not registered, or dropped at the freeze — see the warning above)");
                    continue;
                }

                if (!wine.Recipe.External)
                {
                    Warn("note '" + pendingNote.Id + "' is not added: notes of built-in wines are fixed");
                    continue;
                }

                // AddNote already caps each wine at MaxNotesPerWine, so this check only repeats
                // that limit at build time.
                if (wine.Notes.Count >= MaxNotesPerWine)
                {
                    Warn(string.Format("note '{0}' is not added: recipe '{1}' already has {2} notes", pendingNote.Id, pendingNote.RecipeId, MaxNotesPerWine));
                    continue;
                }

                var note = new LoreNote
                {
                    Id = pendingNote.Id,
                    Wine = wine,
                    Tier = wine.Tier,
                    Biome = wine.Biome,
                    TextToken = "$winemaking_lore_note_" + NoteToken(pendingNote.Id, false),
                };
                wine.Notes.Add(note);
                notes[pendingNote.Id] = note;
            }

            // Our craft notes, in the order of finding them along the world.
            var crafts = new List<LoreNote>();
            for (int i = 0; i < CraftFindOrder.Length; i++)
            {
                string topic = CraftFindOrder[i];
                // Every topic in CraftFindOrder must have a key in CraftTier, or the indexer
                // throws inside Freeze.
                int tier = CraftTier[topic];
                var craftNote = new LoreNote
                {
                    Id = CraftPrefix + topic,
                    Craft = true,
                    Tier = tier,
                    Biome = BiomeOfTier(tier),
                    Topic = topic,
                    BuiltIn = true,
                    TitleToken = "$winemaking_craft_title_" + topic,
                    TextToken = "$winemaking_craft_text_" + topic,
                    FindOrder = i,
                };
                crafts.Add(craftNote);
                notes[craftNote.Id] = craftNote;
            }

            // The craft notes of other mods come after ours in their tier.
            foreach (var pendingNote in PendingNotes.Where(n => n.Craft).OrderBy(n => n.Seq))
            {
                string token = NoteToken(pendingNote.Id, false);
                var craftNote = new LoreNote
                {
                    Id = pendingNote.Id,
                    Craft = true,
                    Tier = TierOf(pendingNote.Biome),
                    Biome = pendingNote.Biome,
                    TitleToken = "$winemaking_craft_title_" + token,
                    TextToken = "$winemaking_craft_text_" + token,
                    ShortToken = "$winemaking_craft_short_" + token,
                    FindOrder = 1000 + pendingNote.Seq,
                };
                crafts.Add(craftNote);
                notes[craftNote.Id] = craftNote;
            }

            // Ours and the external craft notes are merged by tier. Within a tier ours come first,
            // because their FindOrder (0..11) is below the 1000 + Seq given to external notes.
            _craftByFind = crafts.OrderBy(n => n.Tier).ThenBy(n => n.FindOrder).ToList();
            // The fixed pages come first in CraftPageOrder, with "book" leading so BookPageId is
            // page 0. The external craft notes follow, by tier and finding order. Our own craft
            // notes appear only through CraftPageOrder, so a new topic needs an entry in
            // CraftFindOrder, CraftTier and CraftPageOrder.
            _craftPages = CraftPageOrder.Select(t => CraftPrefix + t)
                                     .Concat(crafts.Where(n => !n.BuiltIn).OrderBy(n => n.Tier).ThenBy(n => n.FindOrder).Select(n => n.Id))
                                     .ToList();

            // The built-in wines are sorted by chapter, then by their place in WineRecipe.All. The
            // external wines keep register order and come after them all, so the chapter set from
            // their lore does not move them.
            _wines = wines.Where(w => !w.Recipe.External).OrderBy(w => w.Chapter).ThenBy(w => Array.IndexOf(WineRecipe.All, w.Recipe)).Concat(wines.Where(w => w.Recipe.External)).ToList();
            _wineById = winesById;
            _notes = notes;

            // The pending lists are cleared after the build, since nothing can be added once
            // Frozen is set.
            PendingLores.Clear();
            PendingNotes.Clear();

            WinemakingPlugin.Log.LogInfo(
                $"winemaker's table: {_wines.Count} wines in the book ({_wines.Count(w => w.InLoot)} with lore), " +
                $"{_notes.Values.Count(n => !n.Craft)} wine notes, {_craftByFind.Count} craft notes, {ExtraContainers.Count} loot containers from other mods");
        }

        private static void Warn(string text)
        {
            WinemakingPlugin.Log.LogWarning("lore: " + text);
        }

        // The tier of a built-in recipe: the highest tier of its ingredients, at least 1.
        private static int BuiltInTier(WineRecipe r)
        {
            // Starting at 1 keeps a wine of only unknown ingredients in chapter 1, never chapter
            // 0.
            int tier = 1;
            // Both the fruit and the additive ids count, and only the ids in IngredientTier raise
            // the tier.
            foreach (string key in r.RatioById.Keys.Concat(r.AddsById.Keys))
            {
                if (IngredientTier.TryGetValue(key, out int t))
                {
                    tier = Math.Max(tier, t);
                }
            }

            return tier;
        }

        // The canonical batch of a recipe: the smallest of 12, 24 or 36 that the fruit shares divide evenly, else 36.
        // The fruit and additive counts are scaled to that batch and give the journal key.
        private static void Canonical(WineRecipe r, WineLore w)
        {
            int[] share = r.Ratio;
            int sum = share.Sum();
            // Take the first of 12, 24 and 36 that the share sum divides. Shares 1:2 give a sum of
            // 3, so the batch is 12. Shares 3:2 give a sum of 5, which divides none of them, so
            // the batch falls back to 36. An empty or all-zero ratio also ends at 36.
            int batch = sum > 0 ? new[] { 12, 24, 36 }.FirstOrDefault(b => b % sum == 0) : 0;
            if (batch == 0)
            {
                batch = 36;
            }

            var counts = new int[Fruit.Count];
            for (int i = 0; i < counts.Length; i++)
            {
                // The integer division truncates, so the counts may add up to less than the batch
                // when the sum does not divide it. Shares 3:2 with a batch of 36 give 21 and 14,
                // which is 35.
                counts[i] = sum > 0 ? share[i] * batch / sum : 0;
            }

            int[] adds = AdditiveCounts.New();
            if (r.HasAdditives)
            {
                int[] addShare = r.AddRatio;
                int addSum = addShare.Sum();
                int addsPerBatch = PressRules.AdditivesFor(batch);
                for (int i = 0; i < adds.Length; i++)
                {
                    // The additives are spread over PressRules.AdditivesFor(batch) the same way.
                    // An all-zero additive ratio leaves every count at 0.
                    adds[i] = addSum > 0 ? addShare[i] * addsPerBatch / addSum : 0;
                }
            }

            w.Batch = batch;
            w.Counts = counts;
            w.Adds = adds;
            // Knows finds a wine by this key, and Learn writes the same counts and adds to the
            // journal. Changing the batch rule therefore changes the key, and players would no
            // longer match wines they learned under the old key.
            w.JournalKey = WineJournal.MixKey(counts, adds);
        }

        // Does this player know this wine: its journal entry holds this wine.
        public static bool Knows(Player player, WineLore w)
        {
            return player != null && w != null
                && WineJournal.Entries(player).TryGetValue(w.JournalKey, out string known) && known == w.Id;
        }

        // Learn a wine by its <see cref="WineLore"/>: the canonical batch and additives are written to the journal.
        public static bool Learn(Player player, WineLore w)
        {
            if (player == null || w == null)
            {
                return false;
            }

            var data = new WineData { Recipe = w.Recipe };
            // Copying only the shorter length guards against the canonical arrays and WineData
            // differing in size. Any extra slots of WineData stay at their defaults.
            Array.Copy(w.Counts, data.Counts, Math.Min(data.Counts.Length, w.Counts.Length));
            Array.Copy(w.Adds, data.Adds, Math.Min(data.Adds.Length, w.Adds.Length));
            return WineJournal.Learn(player, data);
        }

        // The known wines of this player, in the reading order.
        public static IEnumerable<WineLore> KnownWines(Player player)
        {
            return _wines.Where(w => Knows(player, w));
        }

        private static readonly Heightmap.Biome[] TierBiomes =
            { Heightmap.Biome.None, Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands };

        // The tier of a built-in ingredient. Everything else is tier 1.
        private static readonly Dictionary<string, int> IngredientTier = new Dictionary<string, int>
        {
            ["light"] = 1, ["raspberry"] = 1,
            ["dark"] = 2, ["blueberry"] = 2,
            ["sun"] = 5, ["cloudberry"] = 5,
            ["vineberry"] = 7,
            ["dandelion"] = 1, ["resin"] = 1, ["feathers"] = 1, ["honey"] = 1, ["coins"] = 1,
            ["thistle"] = 2, ["greydwarfeye"] = 2,
            ["root"] = 3, ["bloodbag"] = 3,
            ["wolffang"] = 4, ["dragontear"] = 4,
            ["barley"] = 5, ["serpentscale"] = 5,
            ["magecap"] = 6,
        };

        // The number of notes of each built-in wine.
        private static readonly Dictionary<string, int> BuiltInNoteCount = new Dictionary<string, int>
        {
            ["meadow"] = 1,
            ["berrymeadow"] = 2, ["tyrkir"] = 3, ["muninn"] = 3,
            ["forest"] = 1, ["twilight"] = 2, ["blueforest"] = 2, ["fart"] = 2,
            ["dryspell"] = 3, ["hearth"] = 3, ["rooted"] = 3,
            ["sunny"] = 1, ["golden"] = 2, ["triple"] = 2, ["firefly"] = 2, ["skinfaxi"] = 3, ["freyja"] = 3, ["odin"] = 3, ["loki"] = 3,
            ["ash"] = 1, ["ashblend"] = 2, ["skald"] = 2, ["volva"] = 3, ["bloodash"] = 3,
        };

        // Our craft topics in the order of finding them.
        private static readonly string[] CraftFindOrder =
            { "light", "berries", "dark", "press", "ferment", "tasting", "blends", "planting", "additives", "aging", "sun", "vineberry" };

        private static readonly Dictionary<string, int> CraftTier = new Dictionary<string, int>
        {
            ["light"] = 1, ["berries"] = 1,
            ["dark"] = 2, ["press"] = 2, ["ferment"] = 2, ["tasting"] = 2, ["blends"] = 2, ["planting"] = 2,
            ["additives"] = 3, ["aging"] = 3,
            ["sun"] = 5,
            ["vineberry"] = 7,
        };

        // The fixed craft pages, the book page first.
        private static readonly string[] CraftPageOrder =
            { "book", "light", "dark", "sun", "vineberry", "berries", "planting", "press", "blends", "additives", "ferment", "aging", "tasting" };

        private static List<WineLore> _wines = new List<WineLore>();
        private static Dictionary<string, WineLore> _wineById = new Dictionary<string, WineLore>();
        private static Dictionary<string, LoreNote> _notes = new Dictionary<string, LoreNote>();
        private static List<LoreNote> _craftByFind = new List<LoreNote>();
        private static List<string> _craftPages = new List<string>();
        private static readonly HashSet<string> ExtraContainers = new HashSet<string>();

        private static readonly List<PendingLore> PendingLores = new List<PendingLore>();
        private static readonly List<PendingNote> PendingNotes = new List<PendingNote>();

        private static readonly Regex ExternalId = WineRecipe.ExternalId;

        private sealed class PendingLore
        {
            public string RecipeId;
            public Heightmap.Biome Biome;
        }

        private sealed class PendingNote
        {
            public string Id;
            public string RecipeId;     // only for a wine note: the wine it belongs to
            public bool Craft;
            public Heightmap.Biome Biome;
            public int Seq;
        }
    }
}
