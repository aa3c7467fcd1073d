/*
 * Tests the winemaker's table end to end. This covers the hammer piece and its configurable cost,
 * the hover text and ward access, and the book window with its spreads, keys and closing rules. It
 * also covers the write, read and insert actions that move records between a player's journal,
 * lore items and the book, which is kept as text in the table's ZDO. TableRulesTests feeds that
 * text and raw RPC packages in directly to check parsing, kept lines and refusals, and
 * ChestLootTests checks which chests roll lore items and by which biome tier. The Tables helper
 * places and removes tables and chests, sends writes as another player and hands out lore items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Winemaking.Features.Fermentation;
using Winemaking.Features.WinemakerTable;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class TableTests
    {
        public TableTests() => World.Boot();

        /// <summary>
        /// Localizes a token with word arguments, to compare against text the book renders.
        /// </summary>
        private static string L(string text, params string[] words) => Localization.instance.Localize(text, words);
        private static string Said => MessageHud.instance.Shown.Last().text;

        [Fact]
        public void TheTableIsAHammerPieceClonedFromTheWoodenTableWithItsPropsAndCost()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(TablePrefab.Prefab);
            Assert.Contains(prefab, PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
            Piece piece = prefab.GetComponent<Piece>();
            // The piece cloned from the wooden table gives no comfort.
            Assert.Equal(0, piece.m_comfort);
            Assert.Equal("Winemaker's table", L(piece.m_name));
            // New/top comes from the cloned table's model, while winemaking_props holds the added
            // book and inkwell parts.
            Assert.NotNull(prefab.transform.Find("New/top"));
            foreach (string prop in new[] { "book/page_l", "book/ribbon", "inkwell/pot", "inkwell/quill/vane" })
                Assert.NotNull(prefab.transform.Find("winemaking_props/" + prop));
            Assert.Equal(new[] { "Wood:10", "DeerHide:2", "Feathers:2" }, Cost(piece));

            // The player stands 2 m from the build spot so the piece can be placed.
            World.Player.transform.position = new Vector3(0f, 32f, 0f);
            WinemakerTable table = World.Build(TablePrefab.Prefab, new Vector3(2f, 32f, 0f)).GetComponent<WinemakerTable>();
            try
            {
                Assert.NotNull(table.transform.Find("winemaking_props/book"));
                // Only the entries the cost parser keeps survive: from Wood:4, Stone:3, Feathers:1
                // the piece ends with wood and feathers.
                using (Config.Set("WinemakerTable", "Cost", "Wood:4, Stone:3, Feathers:1"))
                    Assert.Equal(new[] { "Wood:4", "Feathers:1" }, Cost(piece));
                // Nothing understood: the piece keeps its last cost rather than becoming free.
                using (Config.Set("WinemakerTable", "Cost", "Wood, :3"))
                    Assert.Equal(new[] { "Wood:10", "DeerHide:2", "Feathers:2" }, Cost(piece));
            }
            finally { Tables.Clean(table); }
        }

        /// <summary>
        /// Formats each requirement as prefab name and amount for an easy array comparison.
        /// </summary>
        private static string[] Cost(Piece p) => p.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount).ToArray();

        [Fact]
        public void HoverCountsTheBooksWinesAndRefusesWithoutWardAccess()
        {
            Player player = World.Player;
            WinemakerTable table = Tables.Place();
            // A ward placed 4 m away stays off until it is enabled below, so it does not affect
            // the first checks.
            GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), new Vector3(4f, 32f, 0f), Quaternion.identity);
            try
            {
                // The crosshair on the table shows its hover.
                World.Aim(table.transform.position + Vector3.up * 0.5f);
                Host.Step();
                string hover = Hud.instance.m_hoverName.text;
                // An empty book counts 0 of Lore.WineCount wines and can still be dismantled.
                Assert.StartsWith("Winemaker's table\nIn the book: 0 of " + Lore.WineCount + " wines", hover);
                Assert.Contains("Open the book", hover);
                Assert.DoesNotContain("dismantled", hover);
                Assert.True(table.GetComponent<Piece>().CanBeRemoved());

                // One record written by another author makes the table impossible to dismantle.
                Tables.WriteAs(table, "Bjorn", "meadow");
                Assert.Contains("In the book: 1 of", table.GetHoverText());
                Assert.Contains("Can't be dismantled while the book has records", table.GetHoverText());
                Assert.False(table.GetComponent<Piece>().CanBeRemoved());

                // Enabled with another creator's id, the ward denies access. The hover shrinks to
                // the no-access token, and Interact still reports the use handled but opens no
                // book.
                ward.GetComponent<Piece>().SetCreator(777L);
                ward.GetComponent<PrivateArea>().SetEnabled(true);
                Assert.Equal("Winemaker's table\n[piece_noaccess]", table.GetHoverText());
                Assert.True(table.Interact(player, false, false));
                Assert.Null(BookUi.Current);
            }
            finally
            {
                ZNetScene.instance.Destroy(ward);
                Tables.Clean(table);
            }
        }

        [Fact]
        public void TheBookOpensOnTheFrontGuiAndItsPagesTurn()
        {
            Player player = World.Player;
            // The player knows meadow and the empty book lacks it, so the write button starts
            // enabled.
            Tables.Know(player, "meadow");
            // A second table at x = −2 shows that the last spread is remembered per table.
            WinemakerTable table = Tables.Place(), other = Tables.Place(-2f);
            // The open book takes exactly one input block and must give it back when closed.
            int blocks = GUIManager.InputBlocks;
            try
            {
                // A held use opens nothing; the Use press below opens the book.
                Assert.False(table.Interact(player, true, false));
                World.Aim(table.transform.position + Vector3.up * 0.5f);
                World.Press("Use");
                BookUi book = BookUi.Current;
                Assert.NotNull(book);
                Assert.True(book.transform.IsChildOf(GUIManager.CustomGUIFront.transform));
                Assert.Equal(blocks + 1, GUIManager.InputBlocks);
                // The title spread: the stats, the three buttons (write is on: the player knows a
                // wine the book lacks), the contents.
                Assert.Contains("The Winemaker's Book", book.VisibleText);
                Assert.Contains("Wines: " + Lore.WineCount + " · You know: 1 · In the book: 0", book.VisibleText);
                // The buttons are write, read and insert, and only write is enabled.
                Assert.Equal(new[] { true, false, false }, book.TitleButtons.Select(b => b.interactable));
                Assert.Equal("Write my recipes (+1)", book.TitleButtons[0].GetComponentInChildren<Text>().text);
                Assert.Contains("Contents", book.VisibleText);

                Host.Step();
                ZInput.PressKey(KeyCode.RightArrow);
                Host.Step();
                // The right arrow turns one spread forward.
                Assert.Equal(1, book.Spread);
                // Page 3 is the book's own craft page, page 4 a craft note not yet in the table.
                Assert.Contains(L("$winemaking_craft_title_book"), book.VisibleText);
                Assert.Contains("This page appears once its craft note is put into the table.", book.VisibleText);
                Assert.Equal(Color.white, Tables.PageTint(book, 0));
                // The parchment ages toward its margins, not in the middle.
                Texture2D paper = book.transform.Find("root/book/spread/page_left").GetComponent<Image>().sprite.texture;
                // The left page is brighter at its middle (x = 256) than at its edge (x = 2) by
                // more than 0.1 in red.
                Assert.True(paper.GetPixel(256, 300).r - paper.GetPixel(2, 300).r > 0.1f);
                Assert.NotEqual(Color.white, Tables.PageTint(book, 1));
                // From spread 2, the arrow button, the Right input, a downward scroll and
                // JoyTabRight each turn one spread, reaching 5. The left arrow then goes back to
                // 4.
                book.GetComponentsInChildren<Button>().Single(b => b.name == "button_→").onClick.Invoke();
                Assert.Equal(2, book.Spread);
                ZInput.Press("Right");
                Host.Step(4);
                ZInput.Scroll(-0.2f);
                Host.Step(4);
                ZInput.Press("JoyTabRight");
                Host.Step();
                Assert.Equal(5, book.Spread);
                ZInput.PressKey(KeyCode.LeftArrow);
                Host.Step();
                Assert.Equal(4, book.Spread);

                // The bookmark goes back to the contents, a contents row to its wine's page.
                book.Bookmark.onClick.Invoke();
                Assert.Equal(0, book.Spread);
                string name = L(Lore.Wine("meadow").Recipe.NameToken);
                book.Links.Single(l => l.GetComponentInChildren<TMPro.TMP_Text>().text == name).onClick.Invoke();
                string page = book.VisibleText;
                WineLore meadow = Lore.Wine("meadow");
                Assert.Contains(name, page);
                // Every nonzero fruit count of meadow's recipe appears in bold after a × sign.
                foreach (int n in meadow.Counts.Where(n => n > 0)) Assert.Contains("<b>×" + n + "</b>", page);
                Assert.Contains("ordinary wine", page);
                Assert.Contains("Only in your journal — write it in?", page);
                Assert.Contains("Recipe book not found yet", page);
                Assert.Contains("Young", page);
                Assert.Contains("★★★", page);
                Assert.Contains("Notes bound: 0 of 1", page);
                int spread = book.Spread;

                // Closed and opened again, the table shows the spread it was left on; another
                // table starts at the title.
                ZInput.PressKey(KeyCode.Escape);
                Host.Step(2);
                Assert.Null(BookUi.Current);
                Assert.Equal(blocks, GUIManager.InputBlocks);
                Assert.False(Menu.IsVisible());
                table.Interact(player, false, false);
                Assert.Equal(spread, BookUi.Current.Spread);
                other.Interact(player, false, false);
                Assert.Equal(0, BookUi.Current.Spread);
                Assert.Equal(blocks + 1, GUIManager.InputBlocks);
                // With a pad the hint names its buttons and the first title button takes the focus.
                ZInput.GamepadActive = true;
                Host.Step();
                Assert.StartsWith("[JoyTabLeft]/[JoyTabRight]", BookUi.Current.HintText);
                Assert.Same(BookUi.Current.TitleButtons[0].gameObject, UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
            }
            finally
            {
                // The gamepad flag is global input state, so it is reset for later tests.
                ZInput.GamepadActive = false;
                Tables.Forget(player);
                Tables.Clean(table);
                Tables.Clean(other);
            }
        }

        [Fact]
        public void TheBookClosesByItsKeysWalkingAwayDeathAndTheMenu()
        {
            Player player = World.Player;
            WinemakerTable table = Tables.Place();
            int blocks = GUIManager.InputBlocks;
            // Each entry gives a way to close the book and the undo of its side effect, so the
            // next entry starts from the same place. Walking to x = 9 takes the player out of
            // reach of the table at x = 2.
            var closers = new (string what, Action close, Action undo)[]
            {
                ("use", () => ZInput.Press("Use"), () => { }),
                ("inventory", () => ZInput.Press("Inventory"), () => { }),
                ("pad B", () => ZInput.Press("JoyButtonB"), () => { }),
                ("walking away", () => player.transform.position = new Vector3(9f, 32f, 0f), () => player.transform.position = new Vector3(0f, 32f, 0f)),
                ("death", () => player.m_dead = true, () => player.m_dead = false),
                ("the menu", () => Menu.instance.m_visible = true, () => Menu.instance.m_visible = false),
            };
            try
            {
                foreach (var (what, close, undo) in closers)
                {
                    // Each round opens the book, closes it one way, waits two frames, and undoes
                    // the side effect before checking.
                    table.Interact(player, false, false);
                    Host.Step();
                    Assert.True(BookUi.Current != null, what);
                    close();
                    Host.Step(2);
                    undo();
                    Assert.True(BookUi.Current == null, what);
                    // Every way of closing must return the input block.
                    Assert.Equal(blocks, GUIManager.InputBlocks);
                }
                // The key that closed the book opened nothing behind it.
                Assert.False(InventoryGui.IsVisible());
                // Keys typed into the chat don't reach the book.
                table.Interact(player, false, false);
                // While the chat has focus it takes the Use press, so the book stays open.
                Chat.instance.m_focus = true;
                ZInput.Press("Use");
                Host.Step(2);
                Chat.instance.m_focus = false;
                Assert.NotNull(BookUi.Current);
            }
            finally { Tables.Clean(table); }
        }

        [Fact]
        public void WriteMyRecipesAddsTheKnownWinesTheBookLacks()
        {
            Player player = World.Player;
            Tables.Know(player, "meadow");
            Tables.Know(player, "forest");
            WinemakerTable table = Tables.Place();
            try
            {
                // Forest is already in the book from another author, so only meadow is new and the
                // button shows +1.
                Tables.WriteAs(table, "Bjorn", "forest");
                table.Interact(player, false, false);
                Assert.Equal("Write my recipes (+1)", BookUi.Current.TitleButtons[0].GetComponentInChildren<Text>().text);
                BookUi.Current.TitleButtons[0].onClick.Invoke();
                Assert.Equal("Recipes written into the book: 1", Said);
                Assert.Equal("Recipes written into the book: 1", BookUi.Current.NoticeText);
                WineLore meadow = Lore.Wine("meadow");
                int day = EnvMan.instance.GetDay();
                // A recipe record is appended as r, the journal key, the wine id, the day and the
                // author, separated by pipes.
                Assert.EndsWith($"\nr|{meadow.JournalKey}|meadow|{day}|Tester", Tables.Raw(table));
                Assert.False(BookUi.Current.TitleButtons[0].interactable);
                // The author and day show either on the title spread or on meadow's own page.
                Assert.Contains($"Written in by Tester, day {day}", BookUi.Current.VisibleText + Page(meadow));
                // With nothing new the owner is not asked.
                int sent = ZRoutedRpc.instance.Sent.Count;
                table.WriteMyRecipes(player);
                Assert.Equal("Nothing new for the book", Said);
                Assert.Equal(sent, ZRoutedRpc.instance.Sent.Count);
            }
            finally
            {
                Tables.Forget(player);
                Tables.Clean(table);
            }
        }

        /// <summary>
        /// Returns to the contents with the bookmark, opens the wine's row by its localized name,
        /// and gives the page text. The book must already be open.
        /// </summary>
        private static string Page(WineLore w)
        {
            BookUi book = BookUi.Current;
            book.Bookmark.onClick.Invoke();
            book.Links.Single(l => l.GetComponentInChildren<TMPro.TMP_Text>().text == L(w.Recipe.NameToken)).onClick.Invoke();
            return book.VisibleText;
        }

        [Fact]
        public void AWriteTheOwnerDoesNotAnswerEndsAfterFiveSeconds()
        {
            Player player = World.Player;
            Tables.Know(player, "meadow");
            WinemakerTable table = Tables.Place();
            ZDO zdo = table.GetComponent<ZNetView>().GetZDO();
            try
            {
                // The table belongs to another peer, which never answers.
                zdo.SetOwner(4242L);
                table.WriteMyRecipes(player);
                // The request waits for an answer the other owner never sends.
                Assert.True(table.WaitingWrite);
                // 90 frames keep the write waiting and 20 more end it, so the limit falls between
                // 90 and 110 frames.
                Host.Step(90);
                Assert.True(table.WaitingWrite);
                Host.Step(20);
                Assert.False(table.WaitingWrite);
                Assert.Equal("The table did not answer — try again", Said);
                // Nothing is written when the table does not answer.
                Assert.Equal("", Tables.Raw(table));
            }
            finally
            {
                // Ownership returns to this session before cleanup destroys the table.
                zdo.SetOwner(ZDOMan.GetSessionID());
                Tables.Forget(player);
                Tables.Clean(table);
            }
        }

        [Fact]
        public void ReadingTheBookTeachesItsWinesThePlayerLacks()
        {
            Player player = World.Player;
            WinemakerTable table = Tables.Place();
            try
            {
                Tables.WriteAs(table, "Bjorn", "meadow");
                Tables.WriteAs(table, "Bjorn", "forest");
                table.Interact(player, false, false);
                // Two records the player lacks make the read button show 2 new.
                Assert.Equal("Read the book (2 new)", BookUi.Current.TitleButtons[1].GetComponentInChildren<Text>().text);
                BookUi.Current.TitleButtons[1].onClick.Invoke();
                Assert.Equal("You read the book: 2 new recipes in your journal", Said);
                Assert.True(Lore.Knows(player, Lore.Wine("meadow")));
                Assert.True(Lore.Knows(player, Lore.Wine("forest")));
                Assert.False(BookUi.Current.TitleButtons[1].interactable);
            }
            finally
            {
                Tables.Forget(player);
                Tables.Clean(table);
            }
        }

        [Fact]
        public void InsertingFilesTheLoreItemsAndTeachesTheirRecipes()
        {
            Player player = World.Player;
            Inventory inv = player.GetInventory();
            WinemakerTable table = Tables.Place();
            try
            {
                // The inventory gets a forest recipe book, two copies of the same note, a book for
                // an id no wine has, and plain wood.
                Tables.Give(player, LoreItems.BookPrefab, LoreItems.KeyRecipe, "forest");
                Tables.Give(player, LoreItems.NotePrefab, LoreItems.KeyNote, "meadow.1");
                Tables.Give(player, LoreItems.NotePrefab, LoreItems.KeyNote, "meadow.1");
                Tables.Give(player, LoreItems.BookPrefab, LoreItems.KeyRecipe, "tests.gone");
                inv.AddItem("Wood", 5, 1, 0, 0, "");
                table.Interact(player, false, false);
                // Insert counts 2, leaving out the second note copy and the unknown book.
                Assert.Equal("Insert notes (2)", BookUi.Current.TitleButtons[2].GetComponentInChildren<Text>().text);
                BookUi.Current.TitleButtons[2].onClick.Invoke();
                // Two records go in, and the message adds that the repeated note is already in the
                // book.
                Assert.Equal("Records inserted into the book: 2\nThis note is already in the book", Said);
                // The filed items left; the second copy of the note and the unknown book stayed.
                Assert.Equal(new[] { "meadow.1", "tests.gone", "Wood" },
                    inv.GetAllItems().Select(i => LoreItems.NoteIdOf(i) ?? LoreItems.RecipeIdOf(i) ?? i.m_dropPrefab.name).OrderBy(s => s));
                string[] lines = Tables.Raw(table).Split('\n');
                Assert.Equal("1", lines[0]);
                Assert.StartsWith("b|forest|", lines[1]);
                Assert.StartsWith("r|" + Lore.Wine("forest").JournalKey + "|forest|", lines[2]);
                Assert.StartsWith("n|meadow.1|", lines[3]);
                // Filing a recipe book also teaches its wine to the player.
                Assert.True(Lore.Knows(player, Lore.Wine("forest")));
                // The recipe book shows its wine's epigraph, the note sits in its wine's margin.
                Tables.Know(player, "meadow");
                WineLore forest = Lore.Wine("forest"), meadow = Lore.Wine("meadow");
                Assert.Contains(L(forest.EpigraphToken), Page(forest));
                string margins = Page(meadow);
                Assert.Contains("In the margins (1 of 1):", margins);
                Assert.Contains(L("$winemaking_lore_note_meadow_1"), margins);
            }
            finally
            {
                inv.RemoveAll();
                Tables.Forget(player);
                Tables.Clean(table);
            }
        }

        [Fact]
        public void UsingARecipeBookTeachesItsWineAndKeepsTheBook()
        {
            Player player = World.Player;
            Inventory inv = player.GetInventory();
            try
            {
                ItemDrop.ItemData book = Tables.Give(player, LoreItems.BookPrefab, LoreItems.KeyRecipe, "meadow");
                string name = L(Lore.Wine("meadow").Recipe.NameToken);
                // A recipe book can't be eaten. The consume attempt still reads it, teaches the
                // recipe, and keeps the item.
                Assert.False(player.CanConsumeItem(book));
                Assert.False(player.ConsumeItem(inv, book));
                Assert.Equal("Recipe learned: " + name, Said);
                Assert.True(Lore.Knows(player, Lore.Wine("meadow")));
                Assert.False(player.ConsumeItem(inv, book));
                Assert.Equal("You already know this recipe: " + name, Said);
                Assert.Contains(book, inv.GetAllItems());

                // A book whose id matches no wine is reported as unreadable, and both books stay
                // in the inventory.
                ItemDrop.ItemData unreadable = Tables.Give(player, LoreItems.BookPrefab, LoreItems.KeyRecipe, "tests.gone");
                Assert.False(player.ConsumeItem(inv, unreadable));
                Assert.StartsWith("An unreadable recipe", Said);
                Assert.Equal(2, inv.NrOfItems());
            }
            finally
            {
                inv.RemoveAll();
                Tables.Forget(player);
            }
        }

        [Fact]
        public void LoreItemsShowTheirTitlesTextsAndColours()
        {
            Player player = World.Player;
            Inventory inv = player.GetInventory();
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(LoreItems.BookPrefab));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(LoreItems.NotePrefab));
            WineLore meadow = Lore.Wine("meadow");
            string name = L(meadow.Recipe.NameToken);
            ItemDrop.ItemData book = Tables.Give(player, LoreItems.BookPrefab, LoreItems.KeyRecipe, "meadow");
            ItemDrop.ItemData note = Tables.Give(player, LoreItems.NotePrefab, LoreItems.KeyNote, "craft.press");
            var gui = new GameObject("grid");
            var drops = new List<GameObject>();
            try
            {
                // Lore items never stack, so each keeps its own record.
                Assert.Equal(1, book.m_shared.m_maxStackSize);
                UITooltip tip = gui.AddComponent<UITooltip>();
                gui.AddComponent<InventoryGrid>().CreateItemTooltip(book, tip);
                Assert.Equal("Recipe: " + name, tip.m_topic);
                Assert.StartsWith("<i>" + L(meadow.EpigraphToken) + "</i>", tip.m_text);
                Assert.Contains("Right-click to read", tip.m_text);
                gui.GetComponent<InventoryGrid>().CreateItemTooltip(note, tip);
                Assert.Equal("Winemaker's note — “" + L("$winemaking_craft_title_press") + "”", tip.m_topic);
                Assert.StartsWith(L("$winemaking_craft_text_press"), tip.m_text);

                // In the world: the title as its hover name and first hover line, the cover in the
                // wine's colour and the craft note's ribbon green; picked up, the message names it.
                ItemDrop drop = ItemDrop.DropItem(book, 1, new Vector3(1f, 32f, 1f), Quaternion.identity);
                ItemDrop scroll = ItemDrop.DropItem(note, 1, new Vector3(1f, 32f, 2f), Quaternion.identity);
                drops.Add(drop.gameObject);
                drops.Add(scroll.gameObject);
                Assert.Equal("Recipe: " + name, drop.GetHoverName());
                Assert.StartsWith("Recipe: " + name + "\n[", drop.GetHoverText());
                // Setup(0) applies the item style so the renderer colours can be read.
                drop.GetComponentInChildren<ItemStyle>().Setup(0);
                // The expected cover colour comes from the palette entry that meadow's fruit
                // counts select.
                Color cover = LoreItems.Cover(WineColor.Palette[WineColor.Index(meadow.Counts)]);
                Assert.Equal(cover, Tables.ColourOf(drop.transform.Find("attach/cover_spine")));
                scroll.GetComponentInChildren<ItemStyle>().Setup(0);
                Assert.Equal(LoreItems.RibbonColors[1], Tables.ColourOf(scroll.transform.Find("attach/ribbon")));
                inv.RemoveAll();
                Assert.True(player.Pickup(drop.gameObject));
                Assert.Equal("[msg_added] Recipe: " + name, Said);

                // Saved with a wrong variant, a book loads with its cover's.
                inv.GetAllItems()[0].m_variant = 0;
                var pkg = new ZPackage();
                inv.Save(pkg);
                inv.Load(new ZPackage(pkg.GetArray()));
                Assert.Equal(WineColor.Index(meadow.Counts), inv.GetAllItems()[0].m_variant);
            }
            finally
            {
                inv.RemoveAll();
                Object.Destroy(gui);
                foreach (GameObject d in drops) ZNetScene.instance.Destroy(d);
                Tables.Forget(player);
            }
        }

        [Fact]
        public void ACraftNoteInTheInventoryIsMarkedFound()
        {
            Player player = World.Player;
            try
            {
                Tables.Give(player, LoreItems.NotePrefab, LoreItems.KeyNote, "craft.press");
                Tables.Give(player, LoreItems.NotePrefab, LoreItems.KeyNote, "meadow.1");
                // Only craft notes enter the craft journal: the meadow note leaves no trace in the
                // value.
                Assert.Equal("1|craft.press", player.m_customData[CraftJournal.Key]);
                player.GetInventory().RemoveAll();
                Tables.Give(player, LoreItems.NotePrefab, LoreItems.KeyNote, "craft.light");
                // The found note stays recorded after the inventory is emptied, and the new one is
                // added before it in id order.
                Assert.Equal("1|craft.light|craft.press", player.m_customData[CraftJournal.Key]);
            }
            finally
            {
                player.GetInventory().RemoveAll();
                Tables.Forget(player);
            }
        }
    }

    public class TableRulesTests
    {
        public TableRulesTests() => World.Boot();

        private static string Said => MessageHud.instance.Shown.Last().text;

        [Fact]
        public void TheBooksTextIsReadAndWrittenBackWithWhatItDoesNotKnow()
        {
            WinemakerTable table = Tables.Place();
            ZDO zdo = table.GetComponent<ZNetView>().GetZDO();
            string meadow = Lore.Wine("meadow").JournalKey;
            string forest = Lore.Wine("forest").JournalKey;
            try
            {
                // A saved book: a recipe, a note whose author holds a '|', a record of a later
                // version, a malformed recipe line and a recipe whose mix no longer makes its wine.
                zdo.Set(TableBook.Key, $"1\nr|{meadow}|meadow|3|Bjorn\nn|meadow.1|4|Ann|of|Vik\nq|later|record\nr|{forest}|forest|x|Ivar\nr|1-0-0-0-0-0-0|berrymeadow|5|Ann");
                // Only meadow parses as a recipe. The forest line has a non-numeric day, and the
                // last line's mix no longer makes berrymeadow.
                TableBook book = table.Book;
                Assert.Equal(new[] { "meadow" }, book.Recipes.Keys);
                Assert.Equal(("Bjorn", 3), (book.Recipes["meadow"].Author, book.Recipes["meadow"].Day));
                // A note's author is everything after its day field, pipes included.
                Assert.Equal("Ann|of|Vik", book.Notes["meadow.1"].Author);
                // The three lines that don't parse (the q record, the bad forest line and the
                // stale berrymeadow line) are kept as they are.
                Assert.Equal(3, book.KeptCount);

                // The kept forest line still counts as that record; a duplicate, a forged mix and
                // nothing new are each answered.
                Tables.WriteAs(table, "Bjorn", "meadow", "forest");
                Assert.Equal("Nothing new for the book", Said);
                // The stored author turns the pipe into a space and drops the trailing newline.
                Tables.WriteAs(table, "Bj|orn\n", "twilight");
                Assert.Equal("Recipes written into the book: 1", Said);
                // A mix that does not make the named wine is refused.
                Tables.WriteAs(table, "Loki", "berrymeadow=1-0-0-0-0-0-0");
                Assert.StartsWith("The table's book does not know this record", Said);
                int day = EnvMan.instance.GetDay();
                string twilight = Lore.Wine("twilight").JournalKey;
                // The kept lines stay where they were, and the new record is appended last.
                Assert.Equal($"1\nr|{meadow}|meadow|3|Bjorn\nn|meadow.1|4|Ann|of|Vik\nq|later|record\nr|{forest}|forest|x|Ivar\nr|1-0-0-0-0-0-0|berrymeadow|5|Ann\nr|{twilight}|twilight|{day}|Bj orn",
                    Tables.Raw(table));

                // A book of an unknown format is kept as it is: nothing is written or filed into it.
                zdo.Set(TableBook.Key, "2\nr|a|b|c|d");
                // Format 2 is unknown, so the book is left untouched and the table can't be
                // dismantled.
                Assert.True(table.Book.UnknownFormat);
                Assert.False(table.CanBeRemoved);
                Tables.WriteAs(table, "Bjorn", "meadow");
                Assert.StartsWith("This table's book was kept by a newer version", Said);
                Tables.Give(World.Player, LoreItems.NotePrefab, LoreItems.KeyNote, "meadow.1");
                table.InsertNotes(World.Player);
                Assert.StartsWith("This table's book was kept by a newer version", Said);
                // The refused note stays in the player's inventory.
                Assert.Equal(1, World.Player.GetInventory().NrOfItems());
                Assert.Equal("2\nr|a|b|c|d", Tables.Raw(table));
            }
            finally
            {
                World.Player.GetInventory().RemoveAll();
                zdo.Set(TableBook.Key, "");
                Tables.Clean(table);
            }
        }

        [Fact]
        public void InsertingRefusesDuplicatesAndRecordsTheTableDoesNotKnow()
        {
            Player player = World.Player;
            WinemakerTable table = Tables.Place();
            try
            {
                Tables.Give(player, LoreItems.BookPrefab, LoreItems.KeyRecipe, "forest");
                table.InsertNotes(player);
                Tables.Give(player, LoreItems.BookPrefab, LoreItems.KeyRecipe, "forest");
                // A second copy of a book already filed is refused locally, and no RPC is sent.
                int sent = ZRoutedRpc.instance.Sent.Count;
                table.InsertNotes(player);
                Assert.Equal("This recipe book is already in the table", Said);
                Assert.Equal(sent, ZRoutedRpc.instance.Sent.Count);

                // A request naming records this table does not know (another mod's note, a
                // malformed kind) is refused for them.
                var pkg = new ZPackage();
                // An insert package holds the author, a count, then a kind and id pair for each
                // record.
                pkg.Write("Loki");
                pkg.Write(2);
                pkg.Write("n"); pkg.Write("othermod.note.1");
                pkg.Write("x"); pkg.Write("meadow.1");
                table.GetComponent<ZNetView>().InvokeRPC(WinemakerTable.RpcInsert, pkg);
                Assert.StartsWith("The table's book does not know this record", Said);
                // The text still holds only the format line and the two lines from the first
                // insert.
                Assert.Equal(2, Tables.Raw(table).Split('\n').Length - 1);
            }
            finally
            {
                player.GetInventory().RemoveAll();
                Tables.Forget(player);
                Tables.Clean(table);
            }
        }
    }

    public class ChestLootTests
    {
        public ChestLootTests() => World.Boot();

        [Fact]
        public void TheFirstOpeningOfALootChestRollsARecordAndACraftNoteOnce()
        {
            // With both chances at 1 and NextShare at 0, the meadows chest yields one tier-1
            // record and one craft note.
            using var chance = Config.Set("RecipeLoot", "ChestChance", 1f);
            using var craft = Config.Set("RecipeLoot", "CraftNoteChance", 1f);
            using var next = Config.Set("RecipeLoot", "NextShare", 0f);
            Container chest = Tables.Chest("TreasureChest_meadows");
            try
            {
                Tables.Open(chest);
                List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems();
                Assert.Equal(2, items.Count);
                WineLore wine = LoreItems.BookWine(items[0]) ?? LoreItems.NoteOf(items[0])?.Wine;
                Assert.Equal(1, wine.Tier);
                Assert.Equal("craft.light", LoreItems.NoteIdOf(items[1]));
                // The rolled flag on the chest's ZDO makes the second opening add nothing, so two
                // items remain.
                Assert.True(chest.m_nview.GetZDO().GetBool(ChestLoot.KeyRolled));

                Tables.Open(chest);
                Assert.Equal(2, chest.GetInventory().NrOfItems());
            }
            finally { Tables.Clean(chest); }
        }

        [Fact]
        public void TheRollFollowsTheChestsBiomeTier()
        {
            using var chance = Config.Set("RecipeLoot", "ChestChance", 1f);
            using var craft = Config.Set("RecipeLoot", "CraftNoteChance", 0f);
            using var recipes = Config.Set("RecipeLoot", "RecipeShare", 1f);
            using var own = Config.Set("RecipeLoot", "OwnShare", 1f);
            using var past = Config.Set("RecipeLoot", "PastShare", 0f);
            using var next = Config.Set("RecipeLoot", "NextShare", 0f);
            // BiomeAt is a replaceable delegate; the original is saved and put back in finally.
            Func<Vector3, Heightmap.Biome> map = Heightmap.BiomeAt;
            try
            {
                // Plains: a recipe book of a Plains wine. Mountains have no wines of their own:
                // a note (never a book) of the next tier's. No tier: nothing.
                foreach (var (biome, book, tier) in new[] { (Heightmap.Biome.Plains, true, 5), (Heightmap.Biome.Mountain, false, 5), (Heightmap.Biome.None, false, 0) })
                {
                    // Every chest now reads the chosen biome, wherever it stands.
                    Heightmap.BiomeAt = _ => biome;
                    Container chest = Tables.Chest("TreasureChest_blackforest");
                    Tables.Open(chest);
                    ItemDrop.ItemData item = chest.GetInventory().GetAllItems().SingleOrDefault();
                    Tables.Clean(chest);
                    // No item counts as tier 0.
                    Assert.Equal(tier, item == null ? 0 : (LoreItems.BookWine(item) ?? LoreItems.NoteOf(item).Wine).Tier);
                    Assert.Equal(book, LoreItems.IsBook(item));
                }
            }
            finally { Heightmap.BiomeAt = map; }
        }

        [Fact]
        public void OnlyListedChestsRollAndAFullChestDropsItsRecords()
        {
            using var chance = Config.Set("RecipeLoot", "ChestChance", 1f);
            using var craft = Config.Set("RecipeLoot", "CraftNoteChance", 1f);
            // A built wooden chest and a listed treasure chest must roll nothing.
            Container built = Tables.Chest("piece_chest_wood"), excluded = Tables.Chest("TreasureChest_meadows");
            Container full = Tables.Chest("TreasureChest_blackforest");
            try
            {
                using (Config.Set("RecipeLoot", "ExcludedContainers", "TreasureChest_meadows"))
                {
                    Tables.Open(built);
                    Tables.Open(excluded);
                }
                Assert.Equal(0, built.GetInventory().NrOfItems() + excluded.GetInventory().NrOfItems());
                // Listing the wooden chest as extra makes it roll both a record and a craft note.
                using (Config.Set("RecipeLoot", "ExtraContainers", "piece_chest_wood"))
                    Tables.Open(built);
                Assert.Equal(2, built.GetInventory().NrOfItems());

                // Eight stacks of 50 wood leave no room for the rolled items (the count stays 8),
                // so both lore items drop within 2 m of the chest.
                for (int i = 0; i < 8; i++) full.GetInventory().AddItem("Wood", 50, 1, 0, 0, "");
                Tables.Open(full);
                Assert.Equal(8, full.GetInventory().NrOfItems());
                ItemDrop[] dropped = Object.FindObjectsOfType<ItemDrop>()
                    .Where(d => LoreItems.IsLore(d.m_itemData) && Vector3.Distance(d.transform.position, full.transform.position) < 2f).ToArray();
                Assert.Equal(2, dropped.Length);
                foreach (ItemDrop d in dropped) ZNetScene.instance.Destroy(d.gameObject);
            }
            finally
            {
                Tables.Clean(built);
                Tables.Clean(excluded);
                Tables.Clean(full);
            }
        }
    }

    /// <summary>Helpers: a placed table, records written by another player, wines the player
    /// knows, lore items, and putting things back.</summary>
    internal static class Tables
    {
        /// <summary>
        /// Instantiates the table prefab at (x, 32, 0) rather than building it, and sets the local
        /// player as its creator.
        /// </summary>
        public static WinemakerTable Place(float x = 2f)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(TablePrefab.Prefab), new Vector3(x, 32f, 0f), Quaternion.identity);
            go.GetComponent<Piece>().SetCreator(World.Player.GetPlayerID());
            return go.GetComponent<WinemakerTable>();
        }

        /// <summary>
        /// The book's raw text from the table's ZDO, an empty string before anything is written.
        /// </summary>
        public static string Raw(WinemakerTable t) => t.GetComponent<ZNetView>().GetZDO().GetString(TableBook.Key);

        /// <summary>Another player's request to write wines ("id", or "id=mix" for a forged mix) into the book.</summary>
        public static void WriteAs(WinemakerTable t, string player, params string[] wines)
        {
            // The package holds the author, the count, and for each wine the mix key then the id.
            // An id=mix entry sends the given mix in place of the wine's journal key.
            var pkg = new ZPackage();
            pkg.Write(player);
            pkg.Write(wines.Length);
            foreach (string[] wine in wines.Select(w => w.Split('=')))
            {
                pkg.Write(wine.Length > 1 ? wine[1] : Lore.Wine(wine[0]).JournalKey);
                pkg.Write(wine[0]);
            }
            t.GetComponent<ZNetView>().InvokeRPC(WinemakerTable.RpcWrite, pkg);
        }

        /// <summary>The player drank a wine (a double batch), as the journal records it.</summary>
        public static void Know(Player p, string id)
        {
            // Doubled fruit counts and additives make a double batch of the recipe, which Learn
            // must accept.
            WineLore w = Lore.Wine(id);
            var d = new WineData { Recipe = w.Recipe };
            for (int i = 0; i < w.Counts.Length; i++) d.Counts[i] = 2 * w.Counts[i];
            for (int i = 0; i < w.Adds.Length; i++) d.Adds[i] = 2 * w.Adds[i];
            Assert.True(WineJournal.Learn(p, d));
        }

        /// <summary>A lore item of the registered prefab, carrying its record, into the inventory.</summary>
        public static ItemDrop.ItemData Give(Player p, string prefab, string key, string id)
        {
            // Clones the prefab's item data, links it back to the prefab, and replaces its custom
            // data with the single record key. The item returned is the last one in the inventory.
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_customData = new Dictionary<string, string> { [key] = id };
            p.GetInventory().AddItem(item);
            return p.GetInventory().GetAllItems().Last();
        }

        /// <summary>The tint of a page of the open spread (0 left, 1 right).</summary>
        public static Color PageTint(BookUi book, int side) =>
            book.transform.Find("root/book/spread/" + (side == 0 ? "page_left" : "page_right")).GetComponent<Image>().color;

        public static Color ColourOf(Transform part)
        {
            // Reads _Color from the renderer's property block, where the item style set its
            // colour.
            var block = new MaterialPropertyBlock();
            part.GetComponent<Renderer>().GetPropertyBlock(block);
            return block.GetColor(Shader.PropertyToID("_Color"));
        }

        /// <summary>
        /// Removes both journals so the next test starts knowing no wine and with no craft notes
        /// found.
        /// </summary>
        public static void Forget(Player p)
        {
            p.m_customData.Remove(WineJournal.Key);
            p.m_customData.Remove(CraftJournal.Key);
        }

        /// <summary>
        /// Each new chest is placed 5 m further along x, starting at 25, so chests stay apart and
        /// outside each other's 2 m drop check.
        /// </summary>
        private static float _chestX = 20f;

        /// <summary>A chest placed from its prefab.</summary>
        public static Container Chest(string prefab)
        {
            _chestX += 5f;
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(_chestX, 32f, 2f), Quaternion.identity);
            return go.GetComponent<Container>();
        }

        /// <summary>The player steps up to the chest, opens it, looks in for a frame, closes it and goes back.</summary>
        public static void Open(Container chest)
        {
            // The player's position is saved and restored even if an assertion fails. Standing 2 m
            // behind the chest puts it in reach.
            Vector3 at = World.Player.transform.position;
            World.Player.transform.position = chest.transform.position + Vector3.back * 2f;
            try
            {
                Assert.True(chest.Interact(World.Player, false, false));
                Host.Step();
                Assert.Same(chest, InventoryGui.instance.m_currentContainer);
                InventoryGui.instance.Hide();
            }
            finally { World.Player.transform.position = at; }
        }

        public static void Clean(Component c)
        {
            // Closes any open book and steps two frames before the object is destroyed, so the
            // book window is gone before its table.
            BookUi.Close();
            Host.Step(2);
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }
}
