/*
 * Tests what drinking a wine does to the player: its effect by aging level, the portions and
 * messages, the journal of wines drunk with its save and load, the reasons a drink is refused,
 * each spoiled kind's aftermath at every level, and the blindness overlay. The constructor only
 * boots the world. Each test first calls Sober, which clears effects, food and the player's custom
 * data, where the journal and the Freyja cooldown are kept, and Dispose calls it again. Helpers
 * put an item in the bag and return the bag's copy, age a bottle by writing its data, drink
 * through ConsumeItem, read a tooltip as plain text and measure the stamina regeneration
 * multiplier.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Winemaking.Features.Blindness;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;
using Winemaking.Features.Spoilage;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class DrinkingTests : System.IDisposable
    {
        /// <summary>
        /// Status effects are looked up by the stable hash of their name; this is the vomiting
        /// effect checked against each spoiled kind.
        /// </summary>
        private static readonly int Puke = "Puke".GetStableHashCode();

        public DrinkingTests() => World.Boot();

        /// <summary>Each test leaves the player sober again, for the tests of other areas.</summary>
        public void Dispose() => Sober();

        /// <summary>The local player, sober, with an empty inventory, no food and no journal.</summary>
        private static Player Sober()
        {
            Player p = Cellar.Player;
            p.GetSEMan().RemoveAllStatusEffects(true);
            // Foods are cleared so that a test checking food lost to vomiting starts from only
            // what it ate itself.
            p.GetFoods().Clear();
            // m_customData holds the winemaking.journal and winemaking.freyja keys used below, so
            // clearing it makes every wine unknown again.
            p.m_customData.Clear();
            return p;
        }

        private static ItemDrop.ItemData Give(Player p, ItemDrop.ItemData item)
        {
            p.GetInventory().AddItem(item);
            // The bag's last item is taken as the one just added, and the tests use that instance
            // from then on.
            return p.GetInventory().GetAllItems().Last();
        }

        /// <summary>A wine aged to the given stars, as the aging barrel writes it.</summary>
        private static ItemDrop.ItemData Aged(MustData must, int stars)
        {
            ItemDrop.ItemData item = Cellar.Bottle(must);
            WineData d = Cellar.Read(item);
            // Aged is set to the threshold for the wanted level and Stars to that level, so the
            // two agree when read back.
            d.Aged = d.Params.Threshold(stars);
            d.Stars = stars;
            d.WriteTo(item);
            return item;
        }

        private static bool Drink(Player p, ItemDrop.ItemData item) => p.ConsumeItem(p.GetInventory(), item, true);

        /// <summary>The title and the body of an item's tooltip in the inventory.</summary>
        private static (string name, string text) Tooltip(ItemDrop.ItemData item)
        {
            var go = new GameObject("tooltip");
            var tip = go.AddComponent<UITooltip>();
            go.AddComponent<InventoryGrid>().CreateItemTooltip(item, tip);
            Object.Destroy(go);
            return (Localization.instance.Localize(tip.m_topic), Cellar.Plain(tip.m_text));
        }

        /// <summary>
        /// The multiplier starts at 1 and the active effects scale it: 1.08 means +8 % stamina
        /// regeneration.
        /// </summary>
        private static float Regen(Player p) { float r = 1f; p.GetSEMan().ModifyStaminaRegen(ref r); return r; }

        [Fact]
        public void DrinkingAGoodWineGivesItsEffectForItsLevelAndTakesAPortion()
        {
            Player player = Sober();
            ItemDrop.ItemData wine = Give(player, Cellar.Bottle());
            // The plain consume check refuses the wine, yet the hotbar still drinks it, as the
            // asserts below show.
            Assert.False(player.CanConsumeItem(wine));

            World.UseFromHotbar(wine);
            var se = (SE_Wine)player.GetSEMan().GetStatusEffect(SE_Wine.Hash);
            // An unaged wine's effect lasts 480 s, and the bottle keeps 5 of its 6 portions.
            Assert.Equal(480f, se.m_ttl);
            Assert.Equal(1.08f, Regen(player), 4);
            Assert.Contains("[se_staminaregen]: +8%", Cellar.Plain(se.GetTooltipString()));
            Assert.Equal(5, Cellar.Read(wine).Portions);
            // The sip colour on the player's ZDO must equal the wine's colour index; -1 is what
            // the read gives when the key is unset.
            Assert.Equal(WineColor.Index(Cellar.Read(wine).Counts), player.GetComponent<ZNetView>().GetZDO().GetInt(WineGlass.KeySipColor, -1));
            var shown = MessageHud.instance.Shown;
            // The last two messages are the taste with the learning line in the centre, then the
            // portion count at the top left.
            Assert.Equal((MessageHud.MessageType.Center, "A pleasant, rounded taste.\nNow you know this wine: Meadow wine"), shown[^2]);
            Assert.Equal((MessageHud.MessageType.TopLeft, "Meadow wine: one portion, 5/6 left"), shown[^1]);

            // A three-star wine replaces the effect: longer and stronger. Its last portion takes the bottle.
            ItemDrop.ItemData old = Give(player, Aged(Cellar.Must(1), 3));
            Assert.True(Drink(player, old));
            se = (SE_Wine)player.GetSEMan().GetStatusEffect(SE_Wine.Hash);
            // At three stars the effect lasts 840 s instead of 480 and gives +10.4 % instead of +8
            // %, under the name token followed by three stars.
            Assert.Equal((840f, "$winemaking_wine_name_meadow ★★★"), (se.m_ttl, se.m_name));
            Assert.Equal(1.104f, Regen(player), 4);
            // The new effect replaces the old one instead of stacking with it.
            Assert.Single(player.GetSEMan().GetStatusEffects());
            Assert.DoesNotContain(old, player.GetInventory().GetAllItems());
        }

        [Fact]
        public void TheJournalNamesTheWinesDrunkAndIsKeptWithTheCharacter()
        {
            Player player = Sober();
            ItemDrop.ItemData meadow = Give(player, Cellar.Bottle());
            ItemDrop.ItemData forest = Give(player, Cellar.Bottle(Cellar.Must(6, ("dark", 12))));
            Assert.Equal("Unknown wine", Tooltip(meadow).name);
            // An old record whose recipe this version no longer offers is carried on.
            player.m_customData["winemaking.journal"] = "1|0-0-0-0-0-0-1=retired";

            Assert.True(Drink(player, meadow));
            // Drinking inserts the meadow entry before the retired one and keeps the retired entry
            // unchanged.
            Assert.Equal("1|1-0-0-0-0-0-0=meadow|0-0-0-0-0-0-1=retired", player.m_customData["winemaking.journal"]);
            Assert.Equal("Meadow wine", Tooltip(meadow).name);
            Assert.Equal("Unknown wine", Tooltip(forest).name);

            var save = new ZPackage();
            player.Save(save);
            player.m_customData.Clear();
            // With the journal cleared, the same bottle is unknown again, so the name comes from
            // the journal.
            Assert.Equal("Unknown wine", Tooltip(meadow).name);
            player.Load(new ZPackage(save.GetArray()));
            // Load rebuilds the inventory, so the bottle is found again by prefab name and not by
            // the old reference.
            Assert.Equal("Meadow wine", Tooltip(player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Winemaking_WineMeadow")).name);
        }

        [Fact]
        public void DrinkingIsRefusedWithTheReason()
        {
            Player player = Sober();
            Inventory inv = player.GetInventory();

            ItemDrop.ItemData forged = Cellar.Bottle();
            // Only the stars field is forged, so it no longer matches the rest of the wine's data.
            forged.m_customData[WineData.KeyStars] = "2";
            forged = Give(player, forged);
            Assert.False(Drink(player, forged));
            Assert.Equal("The vessel's data is unreadable (see the log)", Cellar.Shown);
            // The refused drink leaves the forged value as it was.
            Assert.Equal("2", forged.m_customData[WineData.KeyStars]);

            ItemDrop.ItemData meadow = Give(player, Cellar.Bottle());
            // A world level of 2 makes this bottle too low for the world; the level is reset in
            // finally so other tests are not refused.
            Game.m_worldLevel = 2;
            try
            {
                Assert.False(Drink(player, meadow));
                Assert.Equal("[msg_ng_item_too_low]", Cellar.Shown);
            }
            finally { Game.m_worldLevel = 0; }

            // While sick, an unknown wine is refused as any spoiled wine would be; a known good one is not.
            Assert.True(player.ConsumeItem(inv, inv.AddItem("Pukeberries", 1, 1, 0, 0, "")));
            ItemDrop.ItemData misty = Give(player, Cellar.Bottle(Cellar.Must(6, ("blueberry", 12))));
            foreach (ItemDrop.ItemData unknown in new[] { meadow, misty })
            {
                Assert.False(Drink(player, unknown));
                Assert.Equal("[msg_cantconsume]", Cellar.Shown);
            }
            // Writing the journal entry makes meadow known, and it is then drunk despite the
            // sickness.
            player.m_customData["winemaking.journal"] = "1|1-0-0-0-0-0-0=meadow";
            Assert.True(Drink(player, meadow));

            // Freyja's Tears, once known, can't be drunk while Freyja's cooldown runs.
            var must = Cellar.Must(6, ("sun", 18), ("cloudberry", 6));
            // Two dragon tears and two coins added to the sun and cloudberry mix give Freyja's
            // Tears.
            must.Adds[Additive.ById("dragontear").Index] = 2;
            must.Adds[Additive.ById("coins").Index] = 2;
            // Clearing the sickness first keeps this still-unknown wine from being refused.
            player.GetSEMan().RemoveAllStatusEffects(true);
            ItemDrop.ItemData freyja = Give(player, Cellar.Bottle(must));
            Assert.True(Drink(player, freyja));
            // The cooldown is stored as its end time in seconds, written round-trip and
            // culture-invariant; 600 s ahead shows as 10:00.
            player.m_customData["winemaking.freyja"] = (ZNet.instance.GetTimeSeconds() + 600).ToString("R", CultureInfo.InvariantCulture);
            Assert.False(Drink(player, freyja));
            Assert.Equal("Freyja has already saved you — wait 10:00", Cellar.Shown);
            // Removed so the cooldown does not outlast the test.
            player.m_customData.Remove("winemaking.freyja");
        }

        [Fact]
        public void ASpoiledWineGivesItsAftermathAndItsTooltipSaysSo()
        {
            Player player = Sober();
            Inventory inv = player.GetInventory();
            // Vineberry is eaten first so there is food for the vomiting to take.
            Assert.True(player.ConsumeItem(inv, inv.AddItem("Vineberry", 1, 1, 0, 0, "")));

            Assert.True(Drink(player, Give(player, Cellar.Bottle(Cellar.Must(6, ("cloudberry", 6), ("raspberry", 6))))));
            // The heavy aftermath lowers the carry weight from 300 to 225.
            Assert.Equal(225f, player.GetMaxCarryWeight());
            Assert.Equal("Ugh! A foul taste.\nNow you know this wine: Heavy wine", MessageHud.instance.Shown[^2].text);

            // A new wine first takes the old aftermath away.
            ItemDrop.ItemData rot = Give(player, Cellar.Bottle(Cellar.Must(6, ("vineberry", 6), ("raspberry", 6))));
            Assert.True(Drink(player, rot));
            // Back to 300: the heavy aftermath is gone before the rot acts.
            Assert.Equal(300f, player.GetMaxCarryWeight());
            Assert.True(player.GetSEMan().HaveStatusEffect(Puke));
            // The vineberry eaten at the start is lost to vomiting.
            Assert.Empty(player.GetFoods());
            var poison = (SE_Poison)player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison);
            Assert.Equal(12f, poison.m_damageLeft);

            string text = Tooltip(rot).text;
            Assert.Contains("Vomiting for 15 s: the food you have eaten is lost", text);
            // The seconds in the tooltip match the poison's ttl rounded to one decimal, written
            // with an invariant point.
            Assert.Contains($"Poison: 12 damage over {System.Math.Round(poison.m_ttl, 1).ToString(CultureInfo.InvariantCulture)} s (before resistance)", text);
        }

        [Fact]
        public void EachSpoiledKindDoesWhatItsTableSaysAtEachLevel()
        {
            // Each mix spoils into the named kind; the first assert inside the loop checks that.
            var kinds = new (string id, (string, int)[] mix)[]
            {
                ("spoiled_rot", new[] { ("vineberry", 6), ("raspberry", 6) }),
                ("spoiled_bitter", new[] { ("raspberry", 6), ("blueberry", 6) }),
                ("spoiled_heavy", new[] { ("cloudberry", 6), ("raspberry", 6) }),
                ("spoiled_misty", new[] { ("blueberry", 12) }),
                ("spoiled_queasy", new[] { ("raspberry", 12) }),
                ("spoiled_clumsy", new[] { ("cloudberry", 12) }),
                ("spoiled_blind_stagger", new[] { ("vineberry", 6), ("light", 6) }),
                ("spoiled_sluggish", new[] { ("light", 8), ("dark", 4) }),
            };
            Player player = Sober();
            SEMan sem = player.GetSEMan();
            foreach (var (id, mix) in kinds)
            {
                // Levels 0 to 3 for each kind. Every round starts with no effects, and the bag is
                // emptied at its end.
                for (int stars = 0; stars <= 3; stars++)
                {
                    string at = id + " " + stars;
                    sem.RemoveAllStatusEffects(true);
                    ItemDrop.ItemData wine = Give(player, Aged(Cellar.Must(6, mix), stars));
                    Assert.Equal(id, Cellar.Read(wine).Recipe.Id);
                    Assert.True(Drink(player, wine), at);
                    // The table's row for this kind and level gives the expected values; an effect
                    // the row does not give is absent and compares as 0.
                    SpoiledEffect e = SpoilageTable.For(id, stars);

                    Assert.Equal(e.Puke, sem.HaveStatusEffect(Puke));
                    Assert.Equal(e.Poison, (sem.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison)?.m_damageLeft ?? 0f);
                    // 300 is the plain carry weight, so CarryWeight is the change from it; the
                    // heavy wine above gave 225.
                    Assert.Equal(300f + e.CarryWeight, player.GetMaxCarryWeight());
                    Assert.Equal(e.CarrySeconds, sem.GetStatusEffect(SpoilageEffects.HeavyName.GetStableHashCode())?.m_ttl ?? 0f);
                    var blind = sem.GetStatusEffect(SE_Blind.Hash) as SE_Blind;
                    Assert.Equal((e.BlindSeconds, e.BlindCircle), blind != null ? (blind.m_ttl, blind.m_circle) : (0f, 0f));
                    // GetSpeed(1f) scales a base of 1, so Speed is the relative change.
                    Assert.Equal(1f + e.Speed, player.GetSpeed(1f), 4);
                    Assert.Equal(e.SpeedSeconds, sem.GetStatusEffect(SpoilageEffects.SlowName.GetStableHashCode())?.m_ttl ?? 0f);
                    Assert.Equal(1f - e.StaminaRegen, Regen(player), 4);
                    Assert.Equal(e.StaminaSeconds, sem.GetStatusEffect(SpoilageEffects.SluggishName.GetStableHashCode())?.m_ttl ?? 0f);
                    if (e.Malaise > 0f)
                    {
                        // The weakness follows once the vomiting is over.
                        Host.Step(16, 1f);
                        Assert.False(sem.HaveStatusEffect(Puke));
                        Assert.Equal(1f - e.Malaise, Regen(player), 4);
                        Assert.Equal(e.MalaiseSeconds, sem.GetStatusEffect(SpoilageEffects.MalaiseName.GetStableHashCode()).m_ttl);
                    }
                    // Emptied so the next Give works on a bag that holds only the new bottle.
                    player.GetInventory().RemoveAll();
                }
            }
            sem.RemoveAllStatusEffects(true);
        }

        [Fact]
        public void BlindnessClosesTheScreenToACircleAndOpensItAgain()
        {
            Player player = Sober();
            // The overlay is looked up under the root of the HUD's hierarchy.
            BlindnessOverlay overlay = Hud.instance.transform.root.GetComponentInChildren<BlindnessOverlay>();
            Assert.NotNull(overlay);

            // The blindness effect registered in ObjectDB must carry an icon.
            Assert.NotNull(ObjectDB.instance.GetStatusEffect(SE_Blind.Hash).m_icon);
            Blindness.Apply(player, 3f, 0.3f);
            var se = (SE_Blind)player.GetSEMan().GetStatusEffect(SE_Blind.Hash);
            Assert.Equal((3f, 0.3f), (se.m_ttl, se.m_circle));
            // 25 steps of 0.05 s make 1.25 s; by then the mask has fully closed down to the
            // circle.
            Host.Step(25, 0.05f);
            Assert.Equal((1f, 0.3f, true), (overlay.Progress, overlay.Circle, overlay.MaskShown));
            Assert.True(overlay.MessageShown);
            Assert.Equal("You are blinded", overlay.MessageText);

            // A bonus of 10 widens the circle from 0.3 to 0.4 within ten more steps, and the
            // setting is undone when the block ends.
            using (Config.Set("WineClient", "BlindnessCircleBonus", 10f))
            {
                Host.Step(10, 0.05f);
                Assert.Equal(0.4f, overlay.Circle, 4);
            }

            // The blindness runs out and the view opens again.
            Host.Step(40, 0.05f);
            // 75 steps in all make 3.75 s, past the 3 s the blindness lasts.
            Assert.False(player.GetSEMan().HaveStatusEffect(SE_Blind.Hash));
            Assert.Equal((0f, false, false), (overlay.Progress, overlay.MaskShown, overlay.MessageShown));

            Blindness.Apply(player, 60f, 0.3f);
            // Remove ends even a 60 s blindness at once, without waiting for its time to run out.
            Blindness.Remove(player);
            Assert.False(player.GetSEMan().HaveStatusEffect(SE_Blind.Hash));
        }
    }
}
