/*
 * Exercises the winemaking feature in a booted world. It covers what gets registered, fermenting a
 * must vessel into an unknown wine, aging that wine to three stars, the guards on barrel use, how
 * a wine item is displayed, what each barrel refuses, and the round trip of wine data through an
 * item's custom data. The static Cellar helper makes musts, vessels and bottles and builds barrels
 * at one spot near the player. It also reads back the latest HUD message, which most asserts
 * compare right after an action. Each test boots the world in its constructor and empties the
 * inventory on dispose. Timed checks advance world time in multiples of Cellar.Day.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    /// <summary>Must vessels, wines and barrels for the tests.</summary>
    internal static class Cellar
    {
        /// <summary>
        /// All time arithmetic uses this unit: two days of fermentation are 2 * 1200 = 2400
        /// seconds, and the default aging thresholds checked at the end are 1200, 3600 and 7200,
        /// that is 1, 3 and 6 days.
        /// </summary>
        public const float Day = 1200f;   // the host's day length
        /// <summary>
        /// Barrels stand here while Cellar.Player puts the player at (0, 32, 0), two units away and
        /// so within reach; the reach test moves the player to x = 8 to leave it.
        /// </summary>
        public static readonly Vector3 Near = new(2f, 32f, 0f);

        /// <summary>A must as the press writes it: 12 fruits of one kind (or the given mix).</summary>
        public static MustData Must(int portions = 6, params (string fruit, int n)[] fruits)
        {
            // The batch value is carried through fermentation: the finished wine's Batch is
            // asserted equal to it.
            var must = new MustData { Portions = portions, Batch = 0x5EED };
            // With no mix given, the must is 12 light fruits, the default every test uses unless
            // it names another mix.
            if (fruits.Length == 0) fruits = new[] { ("light", 12) };
            // Counts is indexed by each fruit's Index, so naming a fruit twice overwrites its
            // count rather than adding to it.
            foreach (var (f, n) in fruits) must.Counts[Fruit.ById(f).Index] = n;
            return must;
        }

        /// <summary>A vessel of must, the item the press registers.</summary>
        public static ItemDrop.ItemData Vessel(MustData must = null) => VesselItem.Create(must ?? Must());

        /// <summary>
        /// A born of -1 is passed through as given; the data test shows that a Born of -1 writes no
        /// birth key into the item.
        /// </summary>
        public static ItemDrop.ItemData Bottle(MustData must = null, long born = -1) =>
            WineItems.Create(WineData.FromMust(must ?? Must(), WineParams.FromConfig(), born));

        public static WineData Read(ItemDrop.ItemData item)
        {
            // An unreadable item fails the test, with the reader's error as the assertion message.
            Assert.True(WineData.TryRead(item, out WineData d, out string error), error);
            return d;
        }

        /// <summary>
        /// Instantiates the prefab directly, without the hammer; the guard test uses it for the
        /// ward stone.
        /// </summary>
        public static T Place<T>(string prefab, Vector3? at = null) where T : Component =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at ?? Near, Quaternion.identity).GetComponent<T>();

        /// <summary>A barrel the player builds with the hammer, before it.</summary>
        public static T Build<T>(string prefab) where T : Component => World.Build(prefab, Near).GetComponent<T>();

        /// <summary>What the crosshair rests on when the player looks at a barrel.</summary>
        public static Vector3 Aim(Component barrel) => barrel.transform.position + Vector3.up * 0.5f;

        /// <summary>
        /// The null check lets a finally block pass a drop that was never made.
        /// </summary>
        public static void Remove(Component c) { if (c != null) ZNetScene.instance.Destroy(c.gameObject); }

        /// <summary>
        /// The text of the most recent HUD message, so it must be read right after the action that
        /// should raise it.
        /// </summary>
        public static string Shown => MessageHud.instance.Shown.Last().text;

        /// <summary>
        /// Reading this property has side effects: it moves the player to the origin and empties
        /// the inventory, which is why a test may read it and discard the value just to reset the
        /// player.
        /// </summary>
        public static Player Player
        {
            get
            {
                Player p = World.Player;
                p.transform.position = new Vector3(0f, 32f, 0f);
                p.GetInventory().RemoveAll();
                return p;
            }
        }

        /// <summary>Localized text without its rich-text tags.</summary>
        public static string Plain(string text) =>
            System.Text.RegularExpressions.Regex.Replace(Localization.instance.Localize(text), "<[^>]*>", "");
    }

    /// <summary>
    /// Fermentation and aging tests; Dispose clears the inventory after each test, because the
    /// tests share one world and one player.
    /// </summary>
    public class FermentationTests : System.IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from World.Boot.
        /// </summary>
        public FermentationTests() => World.Boot();

        /// <summary>Each test leaves the player's inventory empty, for the tests of other areas.</summary>
        public void Dispose() => World.Player.GetInventory().RemoveAll();

        /// <summary>
        /// Checks the registration of each wine prefab. Each is an unknown-wine consumable with a
        /// stack size of 1 and no consume effect of its own, and it has no "stew" child. Its bottle
        /// mesh is taller than 0.29.
        /// </summary>
        [Fact]
        public void TheWinesTheirEffectAndTheTwoBarrelsAreRegistered()
        {
            Assert.IsType<SE_Wine>(ObjectDB.instance.GetStatusEffect(SE_Wine.Hash));
            foreach (string prefab in WineRecipe.Prefabs)
            {
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                Assert.Equal(("$winemaking_wine_unknown", 1, ItemDrop.ItemData.ItemType.Consumable), (shared.m_name, shared.m_maxStackSize, shared.m_itemType));
                Assert.Null(shared.m_consumeStatusEffect);
                // One icon per palette colour, so a wine's item variant can select its colour; the
                // data test asserts the variant equals WineColor.Index.
                Assert.Equal(WineColor.Palette.Length, shared.m_icons.Length);
                Assert.Null(drop.transform.Find("stew"));
                Mesh bottle = drop.transform.Find("attach/bottle").GetComponent<MeshFilter>().sharedMesh;
                Assert.True(bottle.vertexCount > 0 && bottle.bounds.size.y > 0.29f);
            }
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (string prefab in new[] { "Winemaking_FermentBarrel", "Winemaking_AgingBarrel" })
            {
                GameObject barrel = ZNetScene.instance.GetPrefab(prefab);
                Assert.Contains(barrel, hammer.m_pieces);
                // The barrels carry WineBarrel rather than the game's Fermenter.
                Assert.Null(barrel.GetComponent<Fermenter>());
                Assert.NotNull(barrel.GetComponent<WineBarrel>());
                // An unlocalized token would show in brackets, as "[msg_cantremovenow]" does in
                // the guard test, so no "[" means the name resolved.
                Assert.DoesNotContain("[", Localization.instance.Localize(barrel.GetComponent<Piece>().m_name));

                // Built with the hammer and, empty, removed with it: what it recovers drops where it stood.
                _ = Cellar.Player;
                GameObject built = World.Build(prefab, Cellar.Near);
                World.Tool("Hammer", prefab, Cellar.Aim(built.transform), "Remove");
                // Unity's overloaded == reports a destroyed object as null.
                Assert.True(built == null);
                // The drops within 2 units are grouped by prefab name and their stacks summed.
                // That total must equal the piece's recoverable resources exactly, item by item.
                ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>().Where(d => Vector3.Distance(d.transform.position, Cellar.Near) < 2f).ToArray();
                Assert.Equal(barrel.GetComponent<Piece>().m_resources.Where(r => r.m_recover).ToDictionary(r => r.m_resItem.name, r => r.m_amount),
                    drops.GroupBy(d => Utils.GetPrefabName(d.gameObject)).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack)));
                // Removing the drops keeps later FindObjectsOfType searches from counting them.
                foreach (ItemDrop d in drops) Cellar.Remove(d);
            }
            // The aging barrel's bung, which the aging test expects active once a wine is inside.
            Assert.NotNull(ZNetScene.instance.GetPrefab("Winemaking_AgingBarrel").transform.Find("model/bung"));
        }

        [Fact]
        public void MustFermentsIntoAnUnknownWineAfterTheConfiguredDays()
        {
            Player player = Cellar.Player;
            var barrel = Cellar.Build<FermentBarrel>("Winemaking_FermentBarrel");
            World.Aim(Cellar.Aim(barrel));
            // One host step lets the hover text follow the new aim before it is read.
            Host.Step();
            Assert.Contains("Empty — takes one vessel of raw must", Hud.instance.m_hoverName.text);
            player.GetInventory().AddItem(Cellar.Vessel());

            // Using the vessel from the hotbar while aiming at the barrel loads it; with the
            // default config the time is two days.
            World.UseFromHotbar(player.GetInventory().GetAllItems()[0]);
            Assert.Equal("Fermentation started: ≈ 2 d 0 h", Cellar.Shown);
            Assert.Empty(player.GetInventory().GetAllItems());
            // Load time: the finished wine's Born must equal it plus two days, within one second.
            double loaded = ZNet.instance.GetTimeSeconds();
            string hover = barrel.GetHoverText();
            Assert.Contains("Fermenting · ≈ 2 d 0 h left", hover);
            Assert.Contains("Portions: 6", hover);
            Assert.Contains("Aroma notes: ", hover);

            // One second past the two days, so the deadline has surely passed.
            Host.AdvanceWorldTime(2 * Cellar.Day + 1);
            Assert.Contains("Fermentation complete", barrel.GetHoverText());
            World.Press("Use");
            Assert.Equal("You took: Unknown wine (6 portions)", Cellar.Shown);
            ItemDrop.ItemData wine = player.GetInventory().GetAllItems().Single();
            // A 12-light must comes out as the meadow wine prefab, still unnamed to the player.
            Assert.Equal("Winemaking_WineMeadow", wine.m_dropPrefab.name);
            WineData d = Cellar.Read(wine);
            // Portions and size both equal the must's 6, there are no stars yet, and the batch is
            // copied from the must.
            Assert.Equal((6, 6, 0, 0x5EEDL), (d.Portions, d.Size, d.Stars, d.Batch));
            // Born is when fermentation finished, not when the wine was taken.
            Assert.InRange(d.Born, (long)(loaded + 2 * Cellar.Day) - 1, (long)(loaded + 2 * Cellar.Day) + 1);
            Assert.True(barrel.IsEmpty);
            Cellar.Remove(barrel);
        }

        [Fact]
        public void AWineAgesInTheAgingBarrelUpToThreeStars()
        {
            Player player = Cellar.Player;
            var barrel = Cellar.Build<AgingBarrel>("Winemaking_AgingBarrel");
            player.GetInventory().AddItem(Cellar.Vessel());
            World.Aim(Cellar.Aim(barrel));
            World.UseFromHotbar(player.GetInventory().GetAllItems()[0]);
            // A raw must vessel is refused here, and the barrel stays empty.
            Assert.Equal("Ferment the must first", Cellar.Shown);
            Assert.True(barrel.IsEmpty);
            player.GetInventory().RemoveAll();

            // Born 0 is why the hover text reads "Made on day 0".
            player.GetInventory().AddItem(Cellar.Bottle(born: 0));
            World.Press("Use");
            Assert.Equal("Aging: Unknown wine", Cellar.Shown);
            Host.Step();
            Assert.True(barrel.transform.Find("model/bung").gameObject.activeSelf);
            string hover = barrel.GetHoverText();
            Assert.Contains("Young", hover);
            // The first star comes at T1, 1200 seconds, that is one day.
            Assert.Contains("★ in ≈ 1 d 0 h", hover);
            Assert.Contains("Made on day 0", hover);
            Assert.Contains("Portions: 6/6", hover);

            // Seven days pass T3 (7200 seconds, six days), so the wine reaches three stars and
            // stops growing.
            Host.AdvanceWorldTime(7 * Cellar.Day);
            hover = barrel.GetHoverText();
            Assert.Contains("★★★ — its strength no longer grows", hover);
            Assert.Contains("Aged in a barrel: 7 d", hover);
            World.Press("Use");
            Assert.StartsWith("You took: Unknown wine — Aged: ★★★", Cellar.Shown);
            WineData d = Cellar.Read(player.GetInventory().GetAllItems().Single());
            // Aged stops at T3, 6 * 1200 = 7200, while Cellar keeps counting the full 7 * 1200 =
            // 8400 seconds in the barrel.
            Assert.Equal((3, 6 * 1200L, 7 * 1200L), (d.Stars, d.Aged, d.Cellar));
            Assert.True(barrel.IsEmpty);

            // A spoiled wine of the first format, with no parameters, left in the barrel by an older version.
            ItemDrop.ItemData old = Cellar.Bottle(Cellar.Must(6, ("light", 8), ("dark", 4)));
            old.m_customData[WineData.KeyVersion] = "1";
            old.m_customData[WineData.KeyRecipe] = "spoiled";
            old.m_customData.Remove(WineData.KeyParams);
            barrel.NetView.GetZDO().Set(AgingBarrel.KeyItem, WineBarrel.SaveItem(old));
            Host.Step();
            Assert.Contains("★ in ≈ 1 d 0 h", barrel.GetHoverText());
            // The inventory is emptied first so that Single finds only the taken wine.
            player.GetInventory().RemoveAll();
            World.Press("Use");
            Assert.StartsWith("You took:", Cellar.Shown);
            Assert.Equal(0, Cellar.Read(player.GetInventory().GetAllItems().Single()).Stars);
            Cellar.Remove(barrel);
        }
            /// <summary>
            /// Tests who may write to a barrel, and what happens to its contents.
            /// </summary>
            [Fact]
        public void BarrelsAreWrittenByTheirOwnerGuardedByWardAndReachKeptAndDropTheirContents()
        {
            Player player = Cellar.Player;
            var barrel = Cellar.Build<FermentBarrel>("Winemaking_FermentBarrel");
            player.GetInventory().AddItem(Cellar.Vessel());

            // Another peer owns the barrel and does not answer: nothing is written.
            ZDO zdo = barrel.NetView.GetZDO();
            // Owner 99 is another session. Interact accepts the request, but after 120 steps of
            // 0.05 seconds (6 seconds) with no answer the player is told to retry and nothing is
            // written.
            zdo.SetOwner(99);
            Assert.True(barrel.Interact(player, false, false));
            Host.Step(120, 0.05f);
            Assert.Equal("The barrel did not respond, try again", Cellar.Shown);
            Assert.True(barrel.IsEmpty);
            // Ownership goes back to this session so the later steps write locally.
            zdo.SetOwner(ZDOMan.GetSessionID());

            // A ward of someone else's covers the barrel.
            var ward = Cellar.Place<PrivateArea>("guard_stone", new Vector3(4f, 32f, 0f));
            // A ward stone four units away, created by another player and switched on, makes
            // Interact return false.
            ward.GetComponent<Piece>().SetCreator(12345);
            ward.SetEnabled(true);
            Assert.False(barrel.Interact(player, false, false));
            Assert.True(barrel.IsEmpty);
            Cellar.Remove(ward);

            // Out of reach.
            player.transform.position = new Vector3(8f, 32f, 0f);
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal("Too far from the barrel", Cellar.Shown);
            player.transform.position = new Vector3(0f, 32f, 0f);

            // Loaded, the hammer can't remove it.
            Assert.True(barrel.Interact(player, false, false));
            World.Tool("Hammer", "Winemaking_FermentBarrel", Cellar.Aim(barrel), "Remove");
            // The game shows the unlocalized key in brackets, and the barrel survives the removal.
            Assert.Equal("[msg_cantremovenow]", Cellar.Shown);
            Assert.True(barrel != null);

            // Destroyed, it drops the vessel it held.
            barrel.GetComponent<WearNTear>().Destroy();
            ItemDrop dropped = Object.FindObjectsOfType<ItemDrop>().Single(d => VesselItem.Is(d.m_itemData));
            Assert.True(MustData.TryRead(dropped.m_itemData, out MustData must, out _));
            Assert.Equal(6, must.Portions);
            Cellar.Remove(dropped);
        }

        [Fact]
        public void AWineItemShowsItsLevelPortionsNameTooltipAndColour()
        {
            Player player = Cellar.Player;
            ItemDrop.ItemData bottle = Cellar.Bottle(Cellar.Must(6, ("dark", 12)));
            player.GetInventory().AddItem(bottle);
            ItemDrop.ItemData wine = player.GetInventory().GetAllItems()[0];

            // The objects made here are destroyed in finally. The world's ObjectDB is saved,
            // because waking a new ObjectDB replaces the static instance.
            var made = new List<GameObject>();
            ItemDrop drop = null;
            ObjectDB old = ObjectDB.instance;
            try
            {
                // The inventory window's grid: level and portions on the slot, the tooltip's title and body.
                World.Press("Inventory");
                InventoryElement el = InventoryGui.instance.m_playerGrid.m_elements[0];
                // The slot shows a level label and a portions/size count, and the count stays
                // visible even though the stack size is 1.
                Assert.Equal(("Young", "6/6", true), (el.transform.Find("winemaking_wine_level").GetComponent<TMP_Text>().text, el.m_amount.text, el.m_amount.enabled));
                Assert.Equal("Unknown wine", Localization.instance.Localize(el.m_tooltip.m_topic));
                string tip = Cellar.Plain(el.m_tooltip.m_text);
                Assert.Contains("Portions: 6/6", tip);
                Assert.Contains("Aroma notes: ", tip);
                Assert.Contains("You don't know this wine", tip);

                // Once the journal knows the mix, the wine has its name and its effect.
                player.m_customData["winemaking.journal"] = "1|0-1-0-0-0-0-0=forest";
                Host.Step();
                Assert.Equal("Forest wine", Localization.instance.Localize(el.m_tooltip.m_topic));
                Assert.Contains("Effect of one portion: 8 min\n[se_healthregen]: +8%", Cellar.Plain(el.m_tooltip.m_text));
                player.m_customData.Remove("winemaking.journal");
                World.Press("Inventory");

                // The hud's hotbar.
                HotkeyBar bar = Hud.instance.GetComponentInChildren<HotkeyBar>();
                Assert.Equal("6/6", bar.m_elements[0].m_amount.text);
                Assert.Equal("Young", bar.m_elements[0].m_go.transform.Find("winemaking_wine_level").GetComponent<TMP_Text>().text);

                // A bottle in the world is tinted to the wine's colour.
                drop = ItemDrop.DropItem(wine, 1, new Vector3(1f, 32f, 1f), Quaternion.identity);
                Host.Step();
                var block = new MaterialPropertyBlock();
                drop.transform.Find("attach/bottle").GetComponent<MeshRenderer>().GetPropertyBlock(block);
                // The colour index comes from the wine's fruit counts, and the renderer's _Color
                // must be that palette entry.
                int colour = WineColor.Index(Cellar.Read(wine).Counts);
                Assert.Equal(WineColor.Palette[colour], block.GetColor(Shader.PropertyToID("_Color")));

                // A stack size changed by someone else is set back to one when the object database wakes.
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab("Winemaking_WineForest").GetComponent<ItemDrop>().m_itemData.m_shared;
                // The stack size of a wine prefab is raised to 20. The ObjectDB is made on an
                // inactive host so its lists can be copied from the world's database before
                // activation wakes it; waking must put the stack size back to 1.
                shared.m_maxStackSize = 20;
                var host = new GameObject("objectdb");
                made.Add(host);
                host.SetActive(false);
                ObjectDB db = host.AddComponent<ObjectDB>();
                (db.m_items, db.m_recipes, db.m_StatusEffects) = (old.m_items, old.m_recipes, old.m_StatusEffects);
                host.SetActive(true);
                Assert.Equal(1, shared.m_maxStackSize);
            }
            finally
            {
                // The world's own object database again (the host's part sets it), no journal, the window closed.
                InventoryGui.instance.Hide();
                // ObjectDB.instance is set through reflection to restore the world's database,
                // which the new ObjectDB replaced.
                typeof(ObjectDB).GetProperty(nameof(ObjectDB.instance)).SetValue(null, old);
                player.m_customData.Remove("winemaking.journal");
                Cellar.Remove(drop);
                foreach (GameObject go in made) Object.Destroy(go);
            }
        }

        [Fact]
        public void TheFermentBarrelRefusesWhatItCannotTake()
        {
            Player player = Cellar.Player;
            Inventory inv = player.GetInventory();
            var barrel = Cellar.Build<FermentBarrel>("Winemaking_FermentBarrel");
            // With no vessel, Interact still returns true and only shows a message.
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal("You have no vessel of raw must", Cellar.Shown);

            inv.AddItem(Cellar.Bottle());
            // A bottle is refused with a message and counts as handled, while Resin returns false,
            // which leaves the item to other handlers.
            Assert.True(barrel.UseItem(player, inv.GetAllItems()[0]));
            Assert.Equal("Only a vessel of raw must ferments here", Cellar.Shown);
            Assert.False(barrel.UseItem(player, inv.AddItem("Resin", 1, 1, 0, 0, "")));
            inv.RemoveAll();

            ItemDrop.ItemData broken = Cellar.Vessel();
            // Zero portions make the must unreadable.
            broken.m_customData[MustData.KeyPortions] = "0";
            inv.AddItem(broken);
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal("The must's batch data is unreadable", Cellar.Shown);
            inv.RemoveAll();

            // The time is fixed at loading; a later change of the config leaves the batch alone.
            inv.AddItem(Cellar.Vessel());
            inv.AddItem(Cellar.Vessel());
            // Interact loads the first vessel; UseItem with the second is refused because the
            // barrel is occupied.
            Assert.True(barrel.Interact(player, false, false));
            Assert.True(barrel.UseItem(player, inv.GetAllItems()[0]));
            Assert.Equal("The barrel is already occupied", Cellar.Shown);
            // The config drops to half a day, but the two-day time fixed at loading still holds:
            // after one day, one day is left.
            using (Config.Set("Fermentation", "FermentationDays", 0.5f))
            {
                Host.AdvanceWorldTime(Cellar.Day);
                Assert.True(barrel.Interact(player, false, false));
                Assert.Equal("Fermenting · ≈ 1 d 0 h left", Cellar.Shown);
            }

            // The second day completes fermentation. The 1550 fine wood fills the inventory, so
            // the vessel stays; removing one stack of 50 makes room for the take.
            Host.AdvanceWorldTime(Cellar.Day);
            inv.AddItem("FineWood", 50 * 31, 1, 0, 0, "");
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal("Inventory full: the vessel stays in the barrel", Cellar.Shown);
            Assert.False(barrel.IsEmpty);
            inv.RemoveItem("$item_finewood", 50);
            Assert.True(barrel.Interact(player, false, false));
            Assert.True(barrel.IsEmpty);
            Cellar.Remove(barrel);
        }

        [Fact]
        public void TheAgingBarrelRefusesWhatItCannotTake()
        {
            Player player = Cellar.Player;
            Inventory inv = player.GetInventory();
            var barrel = Cellar.Build<AgingBarrel>("Winemaking_AgingBarrel");
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal("You have no vessel of wine to age", Cellar.Shown);

            ItemDrop.ItemData forged = Cellar.Bottle();
            // Two stars on a bottle that was never aged is rejected, as the "stars without aging"
            // case of the data test shows.
            forged.m_customData[WineData.KeyStars] = "2";
            inv.AddItem(forged);
            Assert.True(barrel.UseItem(player, inv.GetAllItems()[0]));
            Assert.Equal("The vessel's data is unreadable (see the log)", Cellar.Shown);
            inv.RemoveAll();

            inv.AddItem(Cellar.Bottle());
            inv.AddItem(Cellar.Bottle());
            // The first bottle goes in and the second is refused.
            Assert.True(barrel.UseItem(player, inv.GetAllItems()[0]));
            Assert.True(barrel.UseItem(player, inv.GetAllItems()[0]));
            Assert.Equal("The barrel is already occupied", Cellar.Shown);

            inv.AddItem("FineWood", 50 * 31, 1, 0, 0, "");
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal("Inventory full: the vessel stays in the barrel", Cellar.Shown);
            inv.RemoveAll();

            // Another player took the wine a moment ago: this one finds the barrel empty.
            barrel.NetView.GetZDO().Set("winemaking_aging_item".GetStableHashCode(), new byte[0]);
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal("The barrel is empty", Cellar.Shown);
            Cellar.Remove(barrel);
        }

        [Fact]
        public void WineDataIsReadBackOnlyWhenItIsWhatThePressAndTheBarrelsWrite()
        {
            // An even mix of light and dark makes twilight, born at 100.
            WineData d = WineData.FromMust(Cellar.Must(6, ("light", 6), ("dark", 6)), WineParams.FromConfig(), 100);
            Assert.Equal("twilight", d.Recipe.Id);
            var item = WineItems.Create(d);
            WineData back = Cellar.Read(item);
            // The recipe, portions, size and born round-trip, and the item's variant is the colour
            // index.
            Assert.Equal((d.Recipe, 6, 6, 100L, WineColor.Index(d.Counts)), (back.Recipe, back.Portions, back.Size, back.Born, item.m_variant));
            // Writing Born = -1 back removes the birth key from the item.
            back.Born = -1;
            back.WriteTo(item);
            Assert.False(item.m_customData.ContainsKey(WineData.KeyBorn));

            // A wrong proportion spoils the mix.
            Assert.Equal("spoiled_sluggish", WineData.FromMust(Cellar.Must(6, ("light", 8), ("dark", 4)), null).Recipe.Id);

            // Each case breaks a single key. The break goes into a copy of valid data, so that key
            // alone causes the rejection, and the case name becomes the assertion message.
            var broken = new Dictionary<string, (string key, string value)>
            {
                ["unsupported version"] = (WineData.KeyVersion, "9"),
                ["stars without aging"] = (WineData.KeyStars, "1"),
                ["more portions than size"] = (WineData.KeyPortions, "7"),
                ["another recipe than the mix"] = (WineData.KeyRecipe, "forest"),
                ["aged past the last threshold"] = (WineData.KeyAged, "99999999"),
            };
            foreach (var (why, (key, value)) in broken)
            {
                var data = new Dictionary<string, string>(item.m_customData) { [key] = value };
                Assert.False(WineData.TryRead(data, out _, out _), why);
            }

            WineParams p = WineParams.FromConfig();
            // The default thresholds are 1, 3 and 6 days of 1200 seconds.
            Assert.Equal((1200L, 3600L, 7200L), (p.T1, p.T2, p.T3));
            // Thresholds count as reached when the time equals them: 1199 gives level 0, 1200
            // gives 1, 3600 gives 2 and 7201 gives 3.
            Assert.Equal((0, 1, 2, 3), (p.Level(p.T1 - 1), p.Level(p.T1), p.Level(p.T2), p.Level(p.T3 + 1)));
            // Serialized parameters parse back to the same thresholds.
            Assert.True(WineParams.TryParse(p.Serialize(), out WineParams again) && again.T3 == p.T3);
        }
    }
}
