/*
 * Checks in a booted game that each thing a test plug-in registered through WinemakingApi reaches
 * the live tables, the press, the barrel, the tooltips, the book and chest loot, and that each
 * refused registration is logged with its reason. The things checked are fruits, wine recipes,
 * lore, notes and loot containers. xUnit makes a new instance for every test and disposes it
 * afterwards, and the constructor also runs Dispose, so every test starts and ends from the same
 * reset world and bare player. The helpers render an item's tooltip on a throwaway object, open a
 * wine's page through the book's contents, and force one chest's loot roll in a chosen biome.
 * Config overrides are scoped with using, so each is undone when its block or test ends.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Winemaking.Api;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;
using Winemaking.Features.WinemakerTable;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    /// <summary>What the test plug-in (<see cref="ApiClientPlugin"/>) registered in its Awake, met in the running game.</summary>
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// Read anew from World.Player on every use and never cached, so the helpers act on
        /// whatever player is current when they run.
        /// </summary>
        private static Player Me => World.Player;
        private static Inventory Bag => Me.GetInventory();

        public ApiTests() => Dispose();

        /// <summary>Each test starts and leaves the player bare: no items, effects, journals or Russian.</summary>
        public void Dispose()
        {
            World.Boot();
            // Tests below switch to Russian; without this reset the next test would compare
            // Russian text with English strings.
            Localization.instance.SetLanguage("English");
            InventoryGui.instance.Hide();
            Bag.RemoveAll();
            Me.GetSEMan().RemoveAllStatusEffects(true);
            // Without this, a wine learnt by drinking or a note found in one test would stay known
            // in the next.
            Tables.Forget(Me);
            // Every test starts from this one fixed spot.
            Me.transform.position = new Vector3(0f, 32f, 0f);
        }

        /// <summary>
        /// Turns a token string into text in the language set at that moment, so the asserts
        /// compare what the player would read.
        /// </summary>
        private static string L(string text) => Localization.instance.Localize(text);

        /// <summary>The title and the body of an item's tooltip in the inventory.</summary>
        private static (string topic, string text) Tip(ItemDrop.ItemData item)
        {
            var go = new GameObject("tooltip");
            var tip = go.AddComponent<UITooltip>();
            // The grid fills the tooltip's m_topic and m_text with token strings, which are
            // localized on return.
            go.AddComponent<InventoryGrid>().CreateItemTooltip(item, tip);
            // Destroy comes before the fields are read; they are plain fields of the component
            // object the method still holds.
            Object.Destroy(go);
            return (L(tip.m_topic), L(tip.m_text));
        }

        /// <summary>A wine's page of the open book, through the contents.</summary>
        private static string Page(string wine)
        {
            BookUi book = BookUi.Current;
            // The bookmark goes back to the contents first, so the link is found whatever page was
            // open.
            book.Bookmark.onClick.Invoke();
            // Single fails the test unless exactly one link shows the wine's localized name, so
            // the lookup follows the current language.
            book.Links.Single(l => l.GetComponentInChildren<TMPro.TMP_Text>().text == L(Lore.Wine(wine).Recipe.NameToken)).onClick.Invoke();
            return book.VisibleText;
        }

        /// <summary>A location chest in the given biome, opened once by the player; its items.</summary>
        private static System.Collections.Generic.List<ItemDrop.ItemData> Loot(string prefab, Heightmap.Biome biome)
        {
            // The static biome lookup is saved and replaced, so the chest rolls as if it stood in
            // the given biome whatever its position.
            Func<Vector3, Heightmap.Biome> map = Heightmap.BiomeAt;
            Heightmap.BiomeAt = _ => biome;
            Container chest = Tables.Chest(prefab);
            try
            {
                Tables.Open(chest);
                // The rolled flag on the chest's ZDO shows that opening the chest rolled its loot.
                Assert.True(chest.m_nview.GetZDO().GetBool(ChestLoot.KeyRolled));
                // The items are copied into a list before the finally block cleans the chest away.
                return chest.GetInventory().GetAllItems().ToList();
            }
            finally
            {
                // Restored in finally, so a failed assert cannot leave later tests rolling every
                // chest in this biome.
                Heightmap.BiomeAt = map;
                Tables.Clean(chest);
            }
        }

        [Fact]
        public void DiscoveryAnswersFromTheLiveTables()
        {
            Assert.Equal(2, WinemakingApi.ApiVersion);
            Assert.Equal(WineAroma.Pool, WinemakingApi.AromaNotes);
            // Registration closes once the world is up; the late registrations at the end of this
            // class rely on the same freeze.
            Assert.True(WinemakingApi.IsFrozen);
            // Assert.Equal compares the sequences item by item: the legacy fruits come first, then
            // the plug-in's two fruits in this order.
            Assert.Equal(Fruit.Legacy.Select(f => f.Id).Concat(new[] { "tests.apple", "tests.pear" }), WinemakingApi.Ingredients);
            // Each check adds one item to the bag and passes the returned item. An added fruit and
            // a legacy one count as ingredients; wood does not.
            Assert.True(WinemakingApi.IsIngredient(Bag.AddItem("TestApple", 1, 1, 0, 0, "")));
            Assert.True(WinemakingApi.IsIngredient(Bag.AddItem("Raspberry", 1, 1, 0, 0, "")));
            Assert.False(WinemakingApi.IsIngredient(Bag.AddItem("Wood", 1, 1, 0, 0, "")));

            Assert.Contains("TestChest", WinemakingApi.LootContainers);
            Assert.Contains("TreasureChest_meadows", WinemakingApi.LootContainers);
            // Each Config.Set returns a scope that puts the old value back when disposed, so the
            // excluded and extra lists apply only inside their using statement.
            using (Config.Set("RecipeLoot", "ExcludedContainers", "TestChest"))
                Assert.DoesNotContain("TestChest", WinemakingApi.LootContainers);
            using (Config.Set("RecipeLoot", "ExtraContainers", "piece_chest_wood"))
                Assert.Contains("piece_chest_wood", WinemakingApi.LootContainers);

            // Assert.Subset takes Notes as the superset here: the game's own notes and the
            // plug-in's recipe note and craft note must all be listed.
            Assert.Subset(WinemakingApi.Notes.ToHashSet(), new[] { "meadow.1", "craft.light", "tests.perry.1", "tests.orchard" }.ToHashSet());
            // meadow.9 was refused for lying in the mod's own namespace; the refusal test below
            // checks the logged reason.
            Assert.DoesNotContain("meadow.9", WinemakingApi.Notes);
        }

        [Fact]
        public void AnAddedFruitGoesIntoThePressAndIsCountedInTheMust()
        {
            using var press = new PressTests.Press();
            Assert.True(press.Vat.Interact(Me, false, false));
            foreach (string prefab in new[] { "TestApple", Core.GrapeVariety.Light.GrapePrefab })
                Assert.True(press.Put(prefab, 12));
            // The slots count the added fruit under the item name Apple.
            Assert.Equal(12, press.Slots.CountItems("Apple"));
            press.Start();
            // The mix is stored as id:count pairs, with light first even though the apple went in
            // first.
            Assert.Equal("light:12,tests.apple:12", press.Zdo.GetString(PressSnapshot.KeyMix));

            // Circles on the vat floor, jumping every two seconds, until the batch is done.
            press.Tread(60f, () => press.Batch == 0L);
            // Interacting after the batch gives back the filled vessel, and the slots must then
            // hold exactly that one item.
            Assert.True(press.Vat.Interact(Me, false, false));
            ItemDrop.ItemData vessel = Assert.Single(press.Slots.GetAllItems());
            Assert.True(MustData.TryRead(vessel, out MustData must, out string error), error);
            // Must counts are indexed by each fruit's Index, so the added apple has its own slot
            // beside the legacy grape.
            Assert.Equal((12, 12), (must.Counts[Fruit.ById("tests.apple").Index], must.Counts[Fruit.ById("light").Index]));
            Assert.Contains("Apple ×12", Cellar.Plain(Tip(vessel).text));
        }

        [Fact]
        public void AMustOfAnAddedRecipesMixFermentsIntoItsWineNamedInEnglishAndRussian()
        {
            // The barrel is placed by prefab name and removed in finally even when an assert
            // fails.
            var barrel = Cellar.Place<FermentBarrel>("Winemaking_FermentBarrel");
            try
            {
                // 16 pears and 8 dark grapes make 24 fruits, one of the two totals a recipe's
                // shares must fit, as the odd-recipe refusal message shows.
                Bag.AddItem(Cellar.Vessel(Cellar.Must(6, ("tests.pear", 16), ("dark", 8))));
                Assert.True(barrel.UseItem(Me, Bag.GetAllItems()[0]));
                // Advances the world clock by just over two days.
                Host.AdvanceWorldTime(2 * Cellar.Day + 1);
                Assert.True(barrel.Interact(Me, false, false));
                ItemDrop.ItemData wine = Bag.GetAllItems().Single();
                // Every added recipe comes out as the one extra prefab; the recipe is told apart
                // by the id in the wine's data.
                Assert.Equal((WineRecipe.ExtraPrefab, "tests.perry"), (wine.m_dropPrefab.name, Cellar.Read(wine).Recipe.Id));

                Assert.True(Me.ConsumeItem(Bag, wine, true));
                Assert.EndsWith("Now you know this wine: Perry", MessageHud.instance.Shown[^2].text);
                float regen = 1f;
                Me.GetSEMan().ModifyHealthRegen(ref regen);
                // Regen starts at 1 and the active effects multiply it, so 1.12 means +12 % health
                // regeneration from the perry; 4 is the number of decimal places compared.
                Assert.Equal(1.12f, regen, 4);
                Assert.Equal("Perry", Tip(wine).topic);

                // In Russian the name is its own; the empty Russian description falls back to English.
                Localization.instance.SetLanguage("Russian");
                Assert.Equal("Грушевица", Tip(wine).topic);
                Assert.Equal("A pear wine.", L(Lore.Wine("tests.perry").Recipe.DescToken));
            }
            finally { Cellar.Remove(barrel); }
        }

        [Fact]
        public void AnAddedRecipesLoreShowsOnItsPageAndRecipeBookAndRollsInItsBiome()
        {
            // These five settings make every chest roll, with no craft note and only recipe
            // records, so the Mistlands chest yields exactly the one perry record.
            using var chance = Config.Set("RecipeLoot", "ChestChance", 1f);
            using var craft = Config.Set("RecipeLoot", "CraftNoteChance", 0f);
            using var recipes = Config.Set("RecipeLoot", "RecipeShare", 1f);
            using var past = Config.Set("RecipeLoot", "PastShare", 0f);
            using var next = Config.Set("RecipeLoot", "NextShare", 0f);
            // The Mistlands have no wine of their own but the perry.
            ItemDrop.ItemData book = Assert.Single(Loot("TreasureChest_meadows", Heightmap.Biome.Mistlands));
            Assert.Equal("tests.perry", LoreItems.RecipeIdOf(book));
            Bag.AddItem(book);
            (string topic, string text) = Tip(Bag.GetAllItems().Single());
            Assert.Equal("Recipe: Perry", topic);
            Assert.StartsWith("<i>Pears remember the frost.</i>", text);

            WinemakerTable table = Tables.Place();
            try
            {
                table.Interact(Me, false, false);
                // The third title button takes the records from the bag into the book, leaving the
                // bag empty.
                BookUi.Current.TitleButtons[2].onClick.Invoke();
                Assert.Empty(Bag.GetAllItems());
                string page = Page("tests.perry");
                Assert.Contains("Pears remember the frost.", page);
                Assert.Contains("A pear wine.", page);
                Assert.Contains("Pear <b>×8</b>", page);
                Localization.instance.SetLanguage("Russian");
                // The page is reached again after the language switch, through a contents link
                // that now shows the Russian name.
                Assert.Contains("Груши помнят мороз.", Page("tests.perry"));
            }
            finally { Tables.Clean(table); }
        }

        [Fact]
        public void AddedNotesDropFromChestsAndTheBookShowsThem()
        {
            // Craft notes always drop and recipe records never do, so the chest gives notes only.
            using var chance = Config.Set("RecipeLoot", "ChestChance", 1f);
            using var craft = Config.Set("RecipeLoot", "CraftNoteChance", 1f);
            using var recipes = Config.Set("RecipeLoot", "RecipeShare", 0f);
            using var past = Config.Set("RecipeLoot", "PastShare", 0f);
            using var next = Config.Set("RecipeLoot", "NextShare", 0f);
            // Every earlier craft note is found, so the orchard is the next one a Mistlands chest gives.
            CraftJournal.MarkFound(Me, Lore.CraftNotesInFindOrder.TakeWhile(n => n.Id != "tests.orchard").Select(n => n.Id));
            var loot = Loot("TreasureChest_meadows", Heightmap.Biome.Mistlands);
            // The perry's recipe note comes first, then the orchard craft note; the tooltip
            // indices below rely on this order.
            Assert.Equal(new[] { "tests.perry.1", "tests.orchard" }, loot.Select(LoreItems.NoteIdOf));
            foreach (ItemDrop.ItemData item in loot) Bag.AddItem(item);
            // The tips follow the bag's order, which follows the order the loot was added in.
            var tips = Bag.GetAllItems().Select(Tip).ToArray();
            Assert.Contains("Pick pears after the first frost.", tips[0].text);
            Assert.Contains("Orchards", tips[1].topic);
            Assert.Contains("Pears grow where the mist lies.", tips[1].text);

            // The perry is made known so that its page and contents link exist when its note is
            // looked up.
            Tables.Know(Me, "tests.perry");
            WinemakerTable table = Tables.Place();
            try
            {
                table.Interact(Me, false, false);
                BookUi book = BookUi.Current;
                book.TitleButtons[2].onClick.Invoke();
                // Inserting both notes is reported in a single message.
                Assert.Equal("Records inserted into the book: 2", MessageHud.instance.Shown.Last().text);
                Assert.Contains("Pick pears after the first frost.", Page("tests.perry"));
                book.Bookmark.onClick.Invoke();
                Button turn = book.GetComponentsInChildren<Button>().Single(b => b.name == "button_→");
                // Page turns stop at the book's spread count, so a missing Orchards page ends the
                // loop and fails the asserts below instead of looping forever.
                for (int i = 0; i < book.SpreadCount && !book.VisibleText.Contains("Orchards"); i++) turn.onClick.Invoke();
                string page = book.VisibleText;
                Assert.Contains("Pears grow where the mist lies.", page);
                Assert.Contains("• Pears like frost.", page);
                Assert.Contains("• Pick them late.", page);
            }
            finally { Tables.Clean(table); }
        }

        [Fact]
        public void AnAddedChestRollsWineLoot()
        {
            // Only the two chances are fixed and the shares keep their defaults, so the test
            // checks only that the single item is lore.
            using var chance = Config.Set("RecipeLoot", "ChestChance", 1f);
            using var craft = Config.Set("RecipeLoot", "CraftNoteChance", 0f);
            ItemDrop.ItemData record = Assert.Single(Loot("TestChest", Heightmap.Biome.Meadows));
            Assert.True(LoreItems.IsLore(record));
        }

        [Fact]
        public void RefusalsAreLoggedWithTheirReason()
        {
            // A refused registration returns false and writes a log line that contains the reason.
            void Refused(bool result, string logged)
            {
                Assert.False(result, logged);
                Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains(logged));
            }
            // Results holds what each registration in the plug-in's Awake returned, keyed by case
            // name.
            var r = ApiClientPlugin.Results;
            Refused(r["bad id"], "ingredient 'Apple' (TestApple2) is not added: bad id 'Apple'");
            Refused(r["taken prefab"], "ingredient 'tests.vine' (Vineberry) is not added: item Vineberry is already an ingredient");
            Refused(r["unknown note"], "ingredient 'tests.plum' (TestPlum) is not added: unknown aroma note 'salty'");
            Refused(r["no name"], "wine recipe 'tests.nameless' is not added: it needs an English name and description");
            Refused(r["bad ratio"], "wine recipe 'tests.zero' is not added: the ratio needs at least one ingredient");
            // The odd recipe is checked by looking it up: being refused, it leaves no recipe under
            // its id.
            Refused(WineRecipe.ById("tests.odd") != null, "wine recipe 'tests.odd' is not added: the shares add up to 5, which fits neither 24 nor 36 fruits");
            Refused(r["no epigraph"], "lore of recipe 'tests.cider' is not added: it needs an English epigraph");
            Refused(r["unknown biome"], "lore of recipe 'tests.cider' is not added: unknown biome None");
            Refused(r["own note id"], "note 'meadow.9' is not added: note id 'meadow.9' is in a namespace of Vines and Wine's own notes");
            Refused(r["no title"], "craft note 'tests.untitled' is not added: it needs an English title and text");
            Refused(r["no chest"], "loot container '' is not added: no prefab name");
            // After the freeze (the world is up): too late for recipes and lore.
            Refused(WinemakingApi.RegisterWineRecipe("tests.late", new System.Collections.Generic.Dictionary<string, int> { ["tests.pear"] = 1, ["sun"] = 1 },
                5f, 0f, 0f, "Late", "", "Too late.", ""), "wine recipe 'tests.late' is not added: too late");
            // A container refused as too late must not reach the list either.
            Refused(WinemakingApi.RegisterLootContainer("LateChest"), "loot container 'LateChest' is not added: too late");
            Assert.DoesNotContain("LateChest", WinemakingApi.LootContainers);
        }
    }
}
