/*
 * Drives each special wine through the game objects it changes. A wine is built from its recipe's
 * ratios and put alone into the inventory, then consumed, and the test reads the resulting wine
 * status effect, skills, comfort, explore radius, food timers, stagger, health and HUD messages.
 * Freyja's save, with its spent status and a cooldown end time kept in the player's custom data,
 * and Loki's random roll each get a longer sequence. Sober runs at the start of every test and
 * again from Dispose, so inventory, status effects, foods and custom data never carry a wine or a
 * journal into the next test.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;
using Winemaking.Features.Press;
using Winemaking.Features.SpecialWines;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class SpecialWineTests : System.IDisposable
    {
        /// <summary>
        /// Custom data key holding the world time in seconds at which Freyja's cooldown ends,
        /// written as a round-trip invariant-culture number. The Loki and tooltip tests set it
        /// directly to make a cooldown run without a save.
        /// </summary>
        private const string FreyjaKey = "winemaking.freyja";

        public SpecialWineTests() => World.Boot();

        /// <summary>Each test leaves the player sober, with no wine and no journal, for the tests of other areas.</summary>
        public void Dispose() => Sober();

        /// <summary>The local player, sober, healthy, dry, with nothing in the inventory or the stomach.</summary>
        private static Player Sober()
        {
            Player p = World.Player;
            p.GetInventory().RemoveAll();
            // Clearing every status effect removes any wine, the wet status and Freyja's spent
            // status together.
            p.GetSEMan().RemoveAllStatusEffects(true);
            p.GetFoods().Clear();
            // Clearing custom data also forgets Freyja's cooldown and the wine and craft journals
            // kept there.
            p.m_customData.Clear();
            p.m_swimming = false;
            // Full health gives the lethal-hit and lifesteal checks a known starting point.
            p.SetHealth(p.GetMaxHealth());
            return p;
        }

        /// <summary>A special wine as the press and the barrels make it: 24 fruits in the recipe's
        /// proportion, one additive per six fruits, aged to the stars.</summary>
        private static ItemDrop.ItemData Wine(WineTrait trait, int stars)
        {
            WineRecipe r = WineTraits.RecipeOf(trait);
            var must = new MustData { Portions = 6, Batch = 0x5EED };
            // Integer division splits 24 fruits by the ratio. A 3:1 ratio gives 3 × 24 / 4 = 18
            // and 1 × 24 / 4 = 6. A ratio whose parts don't divide evenly rounds each share down
            // and can total less than 24.
            for (int i = 0; i < r.Ratio.Length; i++) must.Counts[i] = r.Ratio[i] * 24 / r.Ratio.Sum();
            // The additives share 4 in the same way, one for every six of the 24 fruits.
            for (int i = 0; i < r.AddRatio.Length; i++) must.Adds[i] = r.AddRatio[i] * 4 / r.AddRatio.Sum();
            WineData d = WineData.FromMust(must, WineParams.FromConfig());
            // Aged is set to the exact threshold of the wanted stars, so the wine counts as aged
            // just that far.
            d.Aged = d.Params.Threshold(stars);
            d.Stars = stars;
            return WineItems.Create(d);
        }

        /// <summary>
        /// Empties the inventory so the wine is the only and last item, then consumes it. The
        /// result is false when the game refuses the drink, which the Freyja cooldown checks rely
        /// on.
        /// </summary>
        private static bool Drink(Player p, ItemDrop.ItemData item)
        {
            p.GetInventory().RemoveAll();
            p.GetInventory().AddItem(item);
            return p.ConsumeItem(p.GetInventory(), p.GetInventory().GetAllItems().Last(), true);
        }

        /// <summary>Drinks the special wine and gives its effect.</summary>
        private static SE_Wine Drink(Player p, WineTrait trait, int stars)
        {
            Assert.True(Drink(p, Wine(trait, stars)), trait + " " + stars);
            // A refused drink fails the assertion before the wine status is looked up by
            // SE_Wine.Hash.
            return (SE_Wine)p.GetSEMan().GetStatusEffect(SE_Wine.Hash);
        }

        /// <summary>
        /// Text of the most recent HUD message.
        /// </summary>
        private static string Last => MessageHud.instance.Shown.Last().text;

        /// <summary>
        /// Localizes the text and strips everything between angle brackets, so rich-text tags don't
        /// spoil plain comparisons.
        /// </summary>
        private static string Plain(string text) =>
            System.Text.RegularExpressions.Regex.Replace(Localization.instance.Localize(text), "<[^>]*>", "");

        /// <summary>The body of an item's tooltip in the inventory.</summary>
        private static string Tooltip(ItemDrop.ItemData item)
        {
            // A throwaway object hosts the tooltip and the inventory grid that fills it, and it is
            // destroyed once the text is built.
            var go = new GameObject("tooltip");
            var tip = go.AddComponent<UITooltip>();
            go.AddComponent<InventoryGrid>().CreateItemTooltip(item, tip);
            Object.Destroy(go);
            return Plain(tip.m_text);
        }

        private static Character Creature()
        {
            // A bare Character with a network view and 1000 health, so the test hits never kill
            // it.
            var c = new GameObject("Boar", typeof(ZNetView)).AddComponent<Character>();
            c.m_health = 1000f;
            c.SetHealth(1000f);
            return c;
        }

        /// <summary>
        /// Builds a hit carrying only the given damage types. A null attacker gives a hit with no
        /// source.
        /// </summary>
        private static HitData Hit(Character attacker, float slash = 0f, float fire = 0f, float blunt = 0f)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void TheFeaturePatchesTheGameAndRegistersFreyjasSpentStatusAndTheTexts()
        {
            // Collects every method patched under this plugin's Harmony id as Type.Method names.
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods()
                .Where(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(WinemakingPlugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            // Subset takes the patched set as the superset, so every listed method must be
            // patched, and other patches are allowed too.
            Assert.Subset(patched.ToHashSet(), new HashSet<string> { "SEMan.AddStatusEffect", "Player.UpdateFood", "Minimap.UpdateExplore",
                "Player.GetComfortLevel", "Character.RPC_Damage", "Character.ApplyDamage", "Character.AddFireDamage", "Character.AddPoisonDamage",
                "Character.AddSpiritDamage", "Character.SetHealth", "Player.Update", "Player.OnSpawned" });

            // The spent status is registered in ObjectDB under the stable hash of its name, with a
            // 1200-second time to live.
            StatusEffect spent = ObjectDB.instance.GetStatusEffect("Winemaking_SE_FreyjaSpent".GetStableHashCode());
            Assert.Equal(("Freyja has saved you", 1200f), (Localization.instance.Localize(spent.m_name), spent.m_ttl));
            Assert.Equal("Until this runs out, Freyja's Tears can't be drunk and won't save you.", Localization.instance.Localize(spent.m_tooltip));
            Assert.Equal("Freyja's Tears", Localization.instance.Localize("$winemaking_wine_name_freyja"));
            Assert.Equal("Dry as the pitch on a longship's hull. Water runs off you like off a goose.", Localization.instance.Localize("$winemaking_wine_desc_dryspell"));
            Assert.Equal("Food runs out 5% slower", Localization.instance.Localize("$winemaking_wine_trait_odin", "5%"));
            Assert.Equal("Freyja let you go — death can wait", Localization.instance.Localize("$winemaking_wine_msg_freyja_saved"));
            Assert.Equal("resinous", Localization.instance.Localize("$winemaking_wine_note_resinous"));
        }

        [Fact]
        public void TyrkirRaisesFarmingAndVolvaBothMagicsWhileDrunk()
        {
            Player player = Sober();
            float farming = player.GetSkillLevel(Skills.SkillType.Farming);
            for (int stars = 0; stars <= 3; stars++)
            {
                Drink(player, WineTrait.Tyrkir, stars);
                // Tyrkir adds 10, 12, 14 or 16 farming levels for 0 to 3 stars on top of the sober
                // level.
                Assert.Equal(farming + new[] { 10, 12, 14, 16 }[stars], player.GetSkillLevel(Skills.SkillType.Farming));
                Drink(player, WineTrait.Volva, stars);
                // Drinking Volva replaces Tyrkir's effect, so farming falls back to the sober
                // level.
                Assert.Equal(farming, player.GetSkillLevel(Skills.SkillType.Farming));
                // Both magics are compared as absolute values 5 to 8, which holds because the
                // sober player has them at 0, as the check after removal confirms.
                Assert.Equal(new[] { 5, 6, 7, 8 }[stars], player.GetSkillLevel(Skills.SkillType.ElementalMagic));
                Assert.Equal(new[] { 5, 6, 7, 8 }[stars], player.GetSkillLevel(Skills.SkillType.BloodMagic));
            }
            player.GetSEMan().RemoveAllStatusEffects(true);
            Assert.Equal(0f, player.GetSkillLevel(Skills.SkillType.BloodMagic));
        }

        [Fact]
        public void DrySpellDriesTheSwimmerAndKeepsHimDry()
        {
            Player player = Sober();
            // One frame of swimming makes the player wet, the state the wine must clear.
            player.m_swimming = true;
            Host.Step();
            Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));

            Drink(player, WineTrait.DrySpell, 0);
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
            // Five more frames of swimming show the dryness holds rather than being cleared once.
            Host.Step(5);
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));

            // Another wine takes the dryness away.
            Drink(player, WineTrait.Tyrkir, 0);
            Host.Step();
            Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        }

        [Fact]
        public void SkinfaxiWidensTheMapsExploreRadius()
        {
            Player player = Sober();
            Minimap map = Minimap.instance;
            for (int stars = 0; stars <= 3; stars++)
            {
                Drink(player, WineTrait.Skinfaxi, stars);
                Host.Step();
                // The recorded explore radius is 100 × 1.25 = 125 at zero stars and rises in
                // quarter steps to 200 at three. The configured m_exploreRadius stays at 100, so
                // the setting itself is never overwritten.
                Assert.Equal(100f * new[] { 1.25f, 1.5f, 1.75f, 2f }[stars], map.m_explored.Last().radius);
                Assert.Equal(100f, map.m_exploreRadius);
            }
            // Without the wine the next explored point goes back to the plain 100 radius.
            player.GetSEMan().RemoveAllStatusEffects(true);
            Host.Step();
            Assert.Equal(100f, map.m_explored.Last().radius);
        }

        [Fact]
        public void HearthAddsComfortOnlyWhereThereIsSome()
        {
            Player player = Sober();
            for (int stars = 0; stars <= 3; stars++)
            {
                Drink(player, WineTrait.Hearth, stars);
                // Comfort 3 becomes 4 to 7 by stars, while comfort 0 stays 0, so the bonus only
                // raises comfort that is already there.
                player.m_comfortLevel = 3;
                Assert.Equal(3 + new[] { 1, 2, 3, 4 }[stars], player.GetComfortLevel());
                player.m_comfortLevel = 0;
                Assert.Equal(0, player.GetComfortLevel());
            }
        }

        [Fact]
        public void MuninnSpeedsUpSkillGain()
        {
            Player player = Sober();
            Skills skills = player.GetSkills();
            for (int stars = 0; stars <= 3; stars++)
            {
                Drink(player, WineTrait.Muninn, stars);
                // Level plus accumulator measures the whole gain, including progress that has not
                // yet made a full level.
                float before = skills.GetSkillLevel(Skills.SkillType.Swim) + skills.GetAccumulator(Skills.SkillType.Swim);
                player.RaiseSkill(Skills.SkillType.Swim, 5f);
                float gained = skills.GetSkillLevel(Skills.SkillType.Swim) + skills.GetAccumulator(Skills.SkillType.Swim) - before;
                // Raising Swim by 5 at two stars must add 5 × 1.14 = 5.7, checked to three
                // decimals.
                Assert.Equal(5f * (1f + new[] { 0.10f, 0.12f, 0.14f, 0.15f }[stars]), gained, 3);
            }
        }

        [Fact]
        public void RootedLowersTheStaggerOfAHit()
        {
            Player player = Sober();
            for (int stars = 0; stars <= 3; stars++)
            {
                Drink(player, WineTrait.Rooted, stars);
                float before = player.m_staggerDamage;
                player.Damage(Hit(null, blunt: 10f));
                // A 10-point blunt hit at two stars adds 10 × (1 − 0.10) = 9 stagger instead of
                // 10.
                Assert.Equal(10f * (1f - new[] { 0.08f, 0.09f, 0.10f, 0.12f }[stars]), player.m_staggerDamage - before, 4);
                // Health is restored after each hit so the four hits don't add up.
                player.SetHealth(player.GetMaxHealth());
            }
        }

        [Fact]
        public void FreyjaSavesFromALethalHitOnceThenCoolsDown()
        {
            Player player = Sober();
            Drink(player, WineTrait.Freyja, 2);
            // Fire and poison join the slash so the next frame can show the burning and poison
            // effects being removed.
            HitData lethal = Hit(null, slash: 100f, fire: 20f);
            lethal.m_damage.m_poison = 20f;
            player.Damage(lethal);
            // The save leaves exactly 1 HP instead of death.
            Assert.Equal(1f, player.GetHealth());
            Assert.False(player.IsDead());

            // The next frame takes the wine, the burning and the poison away and tells why.
            Host.Step();
            SEMan sem = player.GetSEMan();
            Assert.Equal(1f, player.GetHealth());
            Assert.False(sem.HaveStatusEffect(SE_Wine.Hash) || sem.HaveStatusEffect(SEMan.s_statusEffectBurning) || sem.HaveStatusEffect(SEMan.s_statusEffectPoison));
            Assert.Equal((MessageHud.MessageType.Center, "Freyja let you go — death can wait"), MessageHud.instance.Shown.Last());
            StatusEffect spent = sem.GetStatusEffect(FreyjaGuard.SpentHash);
            // The spent status starts with the full 1200 seconds, checked to the whole second.
            Assert.Equal(1200f, spent.GetRemaningTime(), 0);
            Assert.NotNull(spent.m_icon);

            // While the cooldown runs, the wine is refused and no longer saves.
            Host.AdvanceWorldTime(600);
            // After 600 of the 1200 seconds, and the frame stepped since, just under ten minutes
            // remain. The drink is refused, and the message shows 9:5 followed by the seconds.
            Assert.False(Drink(player, Wine(WineTrait.Freyja, 2)));
            Assert.StartsWith("Freyja has already saved you — wait 9:5", Last);
            Host.Step(25);
            // With the drink refused no wine is active, so the same kind of hit now kills.
            player.Damage(Hit(null, slash: 100f));
            Assert.True(player.IsDead());

            // Back from death, the cooldown still runs and shows.
            sem.RemoveAllStatusEffects(true);
            // Death cleared the status effects. On spawn, the spent status is rebuilt from the
            // cooldown end kept in custom data, at 598 to 599 seconds: 600 left minus the frames
            // stepped since.
            player.m_dead = false;
            player.OnSpawned(true);
            Assert.InRange(sem.GetStatusEffect(FreyjaGuard.SpentHash).GetRemaningTime(), 598f, 599f);
            Host.AdvanceWorldTime(600);
            Sober();
            // With the time run out and the player reset, the wine can be drunk again.
            Assert.True(Drink(player, Wine(WineTrait.Freyja, 2)));
        }

        [Fact]
        public void BloodAshHealsAShareOfTheDamageDealtToUntamedCreatures()
        {
            Player player = Sober();
            Character boar = Creature();
            // The wine publishes its percent on the player's network object under Lifesteal.Key,
            // so the value can be read directly.
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            Player other = null;
            try
            {
                for (int stars = 0; stars <= 3; stars++)
                {
                    float percent = new[] { 2f, 2.5f, 3f, 3.5f }[stars];
                    Drink(player, WineTrait.BloodAsh, stars);
                    Assert.Equal(percent, zdo.GetFloat(Lifesteal.Key));
                    player.SetHealth(5f);
                    boar.Damage(Hit(player, slash: 20f, fire: 10f));
                    // From 5 HP, a 30-damage hit (20 slash + 10 fire) at one star heals 30 × 2.5 /
                    // 100 = 0.75, to 5.75.
                    Assert.Equal(5f + 30f * percent / 100f, player.GetHealth(), 4);
                }

                // Tamed creatures and other players give nothing back; nor does a hit once the wine is gone.
                player.SetHealth(5f);
                // None of the next four hits may heal: the tamed boar, the other player, and the
                // boar once the wine is removed. The final 5 HP check covers them all.
                boar.SetTamed(true);
                boar.Damage(Hit(player, slash: 20f));
                other = Host.SpawnPlayer(new Vector3(3f, 32f, 0f), "Other");
                other.Damage(Hit(player, slash: 5f));
                boar.SetTamed(false);
                player.GetSEMan().RemoveAllStatusEffects(true);
                // Removing the effect resets the published percent to 0.
                Assert.Equal(0f, zdo.GetFloat(Lifesteal.Key));
                boar.Damage(Hit(player, slash: 20f));
                Assert.Equal(5f, player.GetHealth());
            }
            finally { if (other != null) ZNetScene.instance.Destroy(other.gameObject); ZNetScene.instance.Destroy(boar.gameObject); }
        }

        [Fact]
        public void OdinSlowsTheFoodTimers()
        {
            Player player = Sober();
            for (int stars = 0; stars <= 3; stars++)
            {
                Drink(player, WineTrait.Odin, stars);
                // One Light grape is eaten so exactly one food timer runs.
                Assert.True(player.ConsumeItem(player.GetInventory(), player.GetInventory().AddItem(GrapeVariety.Light.GrapePrefab, 1, 1, 0, 0, "")));
                Player.Food food = player.GetFoods().Single();
                // burnt expects 200 seconds of play from the hundred steps of 2. At zero stars the
                // food should lose 200 × 0.85 = 170 seconds.
                float start = food.m_time, burnt = 200f * (1f - new[] { 0.15f, 0.18f, 0.21f, 0.24f }[stars]);
                Host.Step(100, 2f);
                // Food burns by whole ticks of the timer, which may hold up to a second before and after.
                Assert.InRange(start - food.m_time, burnt - 1f, burnt + 1f);
                // Foods are cleared so the next star level starts with a single fresh timer.
                player.GetFoods().Clear();
            }
        }

        [Fact]
        public void LokiRollsAJokeByItsStarsOrAnotherTraitButNeverFreyjaOnCooldown()
        {
            Player player = Sober();
            // The global random state is saved, seeded with a fixed value so the rolls repeat on
            // every run, and put back in finally.
            UnityEngine.Random.State seed = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState(9);
                (WineTrait trait, int joke, float ttl, string tooltip, string name)[] Rolls(int stars, int drinks) =>
                    Enumerable.Range(0, drinks).Select(_ => Drink(player, WineTrait.Loki, stars))
                        .Select(se => { Assert.True(se.m_loki); return (se.Trait, se.m_jokeKind, se.m_ttl, se.m_tooltip, se.m_name); }).ToArray();

                // A young wine plays a joke about one sip in four: the joke wine's effect, name and time, and no trait.
                var young = Rolls(0, 120);
                // 120 young sips should give about 30 jokes at one in four, and the range 20 to 40
                // allows for chance.
                var jokes = young.Where(r => r.joke != 0).ToArray();
                Assert.InRange(jokes.Length, 20, 40);
                foreach (var r in jokes)
                {
                    WineRecipe joke = WineRecipe.All.Single(w => w.Kind == WineKind.Joke && (int)w.Joke == r.joke);
                    // A joke carries no trait, lasts the first joke duration, and uses the joke
                    // wine's effect text as its tooltip.
                    Assert.Equal((WineTrait.None, WineParams.FromConfig().JokeSeconds[0], joke.EffectToken), (r.trait, r.ttl, r.tooltip));
                    // The joke's name is Loki's name token, a colon, and the joke wine's name
                    // token.
                    Assert.Equal("$winemaking_wine_name_loki: " + joke.NameToken, r.name);
                }
                // Otherwise it is one of the ten other legends, Freyja too while she is not cooling down.
                var traits = young.Where(r => r.joke == 0).ToArray();
                Assert.All(traits, r => Assert.Equal("$winemaking_wine_name_loki: " + WineTraits.NameToken(r.trait), r.name));
                // Across the sips without a joke, all ten traits numbered 1 to 10 appear at least
                // once, Freyja among them.
                Assert.Equal(Enumerable.Range(1, 10).Select(t => (WineTrait)t), traits.Select(r => r.trait).Distinct().OrderBy(t => t));

                // Three stars never joke; Freyja's cooldown keeps her out of the roll.
                player.m_customData[FreyjaKey] = (ZNet.instance.GetTimeSeconds() + 600).ToString("R", CultureInfo.InvariantCulture);
                // With the cooldown key set 600 seconds ahead, 60 three-star sips must never joke,
                // never roll Freyja, and never give None or Loki itself.
                var old = Rolls(3, 60);
                Assert.All(old, r => Assert.Equal(0, r.joke));
                Assert.DoesNotContain(old, r => r.trait == WineTrait.Freyja || r.trait == WineTrait.None || r.trait == WineTrait.Loki);
            }
            finally { UnityEngine.Random.state = seed; }
        }

        [Fact]
        public void TheWineAndItsStatusListTheTraitsLines()
        {
            Player player = Sober();
            // Each expected line carries the numbers for its stars, for example BloodAsh at one
            // star gives 2.5%. It must appear both in the active effect's tooltip and in the wine
            // item's inventory tooltip.
            var lines = new (WineTrait trait, int stars, string line)[]
            {
                (WineTrait.Tyrkir, 1, "Farming skill: +12 (an extra harvest more often)"),
                (WineTrait.Skinfaxi, 3, "Map exploration radius: ×2"),
                (WineTrait.BloodAsh, 1, "Hits on creatures heal you: 2.5% of the damage"),
                (WineTrait.Odin, 0, "Food runs out 15% slower"),
                (WineTrait.Freyja, 0, "A lethal blow leaves you at 1 HP — once; then Freyja won't save you for 20 min"),
            };
            foreach (var (trait, stars, line) in lines)
            {
                Assert.Contains(line, Plain(Drink(player, trait, stars).GetTooltipString()));
                Assert.Contains(line, Tooltip(Wine(trait, stars)));
            }

            // Loki's names its joke chance; Freyja's, while she cools down, the time left.
            Drink(player, WineTrait.Loki, 2);
            Assert.Contains("Each sip brings the trait of a random wine; a joke instead: 10%", Tooltip(Wine(WineTrait.Loki, 2)));
            // With 600 seconds left on the cooldown, the Freyja wine's tooltip shows 10:00.
            player.m_customData[FreyjaKey] = (ZNet.instance.GetTimeSeconds() + 600).ToString("R", CultureInfo.InvariantCulture);
            Assert.Contains("Freyja has already saved you — you can drink it again in 10:00", Tooltip(Wine(WineTrait.Freyja, 0)));
        }
    }
}
