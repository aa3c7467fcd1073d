/*
 * Tests the joke wines: drinking a wine of certain fruit mixes puts a joke effect on the drinker,
 * and that effect's state is kept in the drinker's ZDO. The tests check how that state moves with
 * world-time jumps and when it is cleared, the shared fart schedule and its sound limit, the
 * firefly particle budget, and skald singing with its refusals. Each test starts from the
 * constructor, which records the local player's journal, position and Unity random state and calms
 * the player. Dispose destroys every drinker made by Spawn and puts those records back. Drink
 * builds and drinks a bottle, and StepUntil runs frames until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.JokeWines;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class JokeWineTests : IDisposable
    {
        /// <summary>
        /// Each recipe is a list of (fruit, count) pairs adding up to 12. Drinking Fart sets the
        /// ZDO effect value to 1, Firefly to 2 and Skald to 3, as the first test asserts.
        /// </summary>
        private static readonly (string, int)[] Fart = { ("dark", 6), ("raspberry", 3), ("blueberry", 3) };
        private static readonly (string, int)[] Firefly = { ("light", 6), ("sun", 3), ("cloudberry", 3) };
        private static readonly (string, int)[] Skald = { ("light", 3), ("dark", 3), ("sun", 3), ("vineberry", 3) };
        /// <summary>
        /// An ordinary wine of one fruit. Drinking it clears any joke state.
        /// </summary>
        private static readonly (string, int)[] Meadow = { ("light", 12) };

        /// <summary>
        /// Drinkers made by Spawn. Dispose destroys them so they do not carry over into the next
        /// test.
        /// </summary>
        private readonly List<Player> _spawned = new();
        private readonly Player _me;
        private readonly Dictionary<string, string> _journal;
        private readonly Vector3 _at;
        /// <summary>
        /// The random state is taken before any test calls InitState. Dispose restores it, so the
        /// seeding done here does not reach other tests.
        /// </summary>
        private readonly UnityEngine.Random.State _random = UnityEngine.Random.state;

        /// <summary>
        /// xUnit builds a new instance for every test, so this snapshot and the calming happen once
        /// per test.
        /// </summary>
        public JokeWineTests()
        {
            _me = Cellar.Player;
            // A copy of the entries is taken, so changes the test makes to the player's custom
            // data cannot alter the saved journal.
            _journal = new Dictionary<string, string>(_me.m_customData);
            _at = _me.transform.position;
            // Leftover status effects or flags from an earlier test could stop a skald from
            // singing or change the joke state.
            Calm(_me);
        }

        /// <summary>The drinkers go; the player is left calm, where it stood, without the
        /// wines and with the journal it had; the random numbers go on as if the tests had not seeded them.</summary>
        public void Dispose()
        {
            foreach (Player p in _spawned) ZNetScene.instance.Destroy(p.gameObject);
            Calm(_me);
            _me.GetInventory().RemoveAll();
            _me.transform.position = _at;
            _me.m_customData = _journal;
            UnityEngine.Random.state = _random;
            // Gives the destroyed drinkers and the restored state a few frames to take effect
            // before the next test runs.
            Host.Step(6);
        }

        /// <summary>Sober, awake, on its feet and out of combat.</summary>
        private static void Calm(Player p)
        {
            p.GetSEMan().RemoveAllStatusEffects(true);
            // Clears every flag the refusal test sets, plus m_targeted. The combat timer is
            // handled separately below.
            p.m_sleeping = p.m_inBed = p.m_crouching = p.m_dead = p.m_swimming = p.m_teleporting = p.m_targeted = false;
            // The refusal test treats a timer of 0 as in combat and 999 as out of combat.
            p.m_lastCombatTimer = 999f;
        }

        private Player Spawn(float x)
        {
            // Drinkers stand along x at the same height as the player. The x in the name keeps
            // each one distinct, for example "Drinker3".
            Player p = Host.SpawnPlayer(new Vector3(x, 32f, 0f), "Drinker" + x);
            _spawned.Add(p);
            return p;
        }

        /// <summary>Drinks a wine of the given fruits aged to the given stars, as the game does.</summary>
        private static void Drink(Player p, (string, int)[] fruits, int stars = 0)
        {
            ItemDrop.ItemData item = Cellar.Bottle(Cellar.Must(6, fruits));
            WineData d = Cellar.Read(item);
            // Aged is set to exactly the threshold for the requested stars, so the bottle counts
            // as aged to that level. WriteTo stores both values in the item before it is drunk.
            d.Aged = d.Params.Threshold(stars);
            d.Stars = stars;
            d.WriteTo(item);
            p.GetInventory().AddItem(item);
            // Takes the last inventory item to be the bottle just added. The assert fails if the
            // game refuses to consume it.
            Assert.True(p.ConsumeItem(p.GetInventory(), p.GetInventory().GetAllItems().Last(), true));
        }

        private static ZDO Zdo(Player p) => p.GetComponent<ZNetView>().GetZDO();
        private static JokeWineFx Fx(Player p) => p.GetComponent<JokeWineFx>();
        /// <summary>
        /// The singing slot the drinker has declared. A value of -1 means none; a Fart wine leaves
        /// it at -1.
        /// </summary>
        private static int Sing(Player p) => Zdo(p).GetInt(JokeFxState.KeySing);
        /// <summary>
        /// In seconds. The ZDO time stamps are in milliseconds, hence the conversions by 1000
        /// below.
        /// </summary>
        private static double Now => ZNet.instance.GetTimeSeconds();

        private static void StepUntil(Func<bool> done, int frames = 2000)
        {
            // Stops early once the condition holds. The assert fails the test if it still does not
            // hold after the frame limit.
            for (int i = 0; i < frames && !done(); i++) Host.Step();
            Assert.True(done());
        }

        private static ParticleSystem Particles(Player p, string name) => p.transform.Find(name).GetComponent<ParticleSystem>();

        /// <summary>
        /// Returns the first audio source whose clip name starts with the prefix, or null if there
        /// is none.
        /// </summary>
        private static AudioSource Source(Player p, string prefix) =>
            p.GetComponents<AudioSource>().FirstOrDefault(s => s.clip != null && s.clip.name.StartsWith(prefix));

        [Fact]
        public void TheJokeStateGoesOnTheDrinkersZdoIsShiftedByTimeJumpsAndCleared()
        {
            ZDO z = Zdo(_me);
            // Taken just before drinking. The start stamp is expected to equal it exactly, so the
            // drink must stamp the same time.
            long drunk = (long)(Now * 1000);
            Drink(_me, Fart, 1);
            long start = z.GetLong(JokeFxState.KeyStart), end = z.GetLong(JokeFxState.KeyEnd);
            // A one-star Fart lasts 180 000 ms. The stars value is 1 and the sing slot is -1,
            // because only skalds sing.
            Assert.Equal((1, drunk, drunk + 180_000, 1, -1), (z.GetInt(JokeFxState.KeyFx), start, end, z.GetInt(JokeFxState.KeyStars), z.GetInt(JokeFxState.KeySing)));
            Assert.NotEqual(0, z.GetInt(JokeFxState.KeySeed));

            // A jump of world time moves both stamps along; a blink does not.
            Host.Step(25);
            Assert.Equal(end, z.GetLong(JokeFxState.KeyEnd));
            Host.AdvanceWorldTime(100);
            Host.Step(21);
            // A 100 s jump moves the end by 100 000 ms, with ±5 ms allowed. The unchanged
            // difference between the stamps shows the start moved by the same amount.
            Assert.InRange(z.GetLong(JokeFxState.KeyEnd) - end, 99_995L, 100_005L);
            Assert.Equal(end - start, z.GetLong(JokeFxState.KeyEnd) - z.GetLong(JokeFxState.KeyStart));

            // Not while the player sleeps or the world skips time.
            end = z.GetLong(JokeFxState.KeyEnd);
            // While the player sleeps, and then while the world skips time, the jumps are not
            // followed, so the end stamp stays where it was.
            _me.m_sleeping = true;
            Host.Step(25);
            Host.AdvanceWorldTime(30);
            Host.Step(25);
            _me.m_sleeping = false;
            EnvMan.instance.m_skipTime = true;
            Host.AdvanceWorldTime(30);
            Host.Step(25);
            EnvMan.instance.m_skipTime = false;
            Assert.Equal(end, z.GetLong(JokeFxState.KeyEnd));

            // Another joke wine starts afresh; an ordinary wine clears it; so does the end of the wine.
            Drink(_me, Firefly, 3);
            // A three-star Firefly replaces the Fart state and lasts 300 000 ms from now.
            Assert.Equal((2, 3, (long)(Now * 1000) + 300_000), (z.GetInt(JokeFxState.KeyFx), z.GetInt(JokeFxState.KeyStars), z.GetLong(JokeFxState.KeyEnd)));
            Drink(_me, Meadow);
            // An ordinary wine resets every field: effect 0, end 0, stars 0, no sing slot.
            Assert.Equal((0, 0L, 0, -1), (z.GetInt(JokeFxState.KeyFx), z.GetLong(JokeFxState.KeyEnd), z.GetInt(JokeFxState.KeyStars), z.GetInt(JokeFxState.KeySing)));
            Drink(_me, Skald);
            Assert.Equal(3, z.GetInt(JokeFxState.KeyFx));
            // Steps far enough for the wine to run out. The wine status effect then goes, and the
            // joke state goes with it.
            Host.Step(5, 30f);
            Assert.Null(_me.GetSEMan().GetStatusEffect(SE_Wine.Hash));
            Assert.Equal((0, 0L), (z.GetInt(JokeFxState.KeyFx), z.GetLong(JokeFxState.KeyEnd)));
        }

        [Fact]
        public void TailwindPuffsBehindTheDrinkerAndPlaysAFartOnTheSharedSchedule()
        {
            Assert.NotNull(Fx(Spawn(5f)));   // every player gets the effect component
            // Seeding Unity's random numbers before drinking fixes the seed the drink writes, so
            // the run of specials and plains seen below is repeatable.
            UnityEngine.Random.InitState(11);
            Drink(_me, Fart, 2);
            ZDO z = Zdo(_me);
            int seed = z.GetInt(JokeFxState.KeySeed);
            // The start stamp is converted from milliseconds to seconds, the unit JokeSchedule
            // works in.
            double start = z.GetLong(JokeFxState.KeyStart) / 1000.0;
            JokeWineFx fx = Fx(_me);
            var names = WineAudio.Names("wine_fart_");
            bool special = false, plain = false;
            // Eight reports in a row. Each must match the time and variant that JokeSchedule
            // computes on its own from seed, start, index and stars.
            for (int i = 0; i < 8; i++)
            {
                int events = JokeWineFx.FartEvents, played = JokeWineFx.FartSoundsPlayed;
                StepUntil(() => JokeWineFx.FartEvents > events);
                Assert.Equal(JokeSchedule.FartTime(seed, start, i, 2), fx.LastFartTime, 6);
                Assert.Equal(JokeSchedule.FartChoose(seed, i, 2, names).Variant, fx.LastFartVariant);
                // A special report puffs more and plays one of the clips unlocked at two stars.
                Assert.Equal(fx.LastFartSpecial ? 18 : 14, fx.LastPuffCount);
                Assert.Equal(fx.LastPuffCount, Particles(_me, "winemaking_fart_puff").particleCount);
                Assert.Equal(fx.LastFartSpecial, fx.LastFartClip is "wine_fart_1" or "wine_fart_9");
                special |= fx.LastFartSpecial;
                plain |= !fx.LastFartSpecial;
                AudioSource voice = Source(_me, "wine_fart_");
                // The expected volume is 0.9 × 1.2 × 0.8 = 0.864.
                Assert.Equal((played + 1, fx.LastFartClip, 0.9f * 1.2f * 0.8f), (JokeWineFx.FartSoundsPlayed, voice.clip.name, voice.volume));
                Assert.True(voice.isPlaying);
            }
            // With seed 11, the eight reports include at least one special and one plain.
            Assert.True(special && plain);

            // Reduced particles halve the puff; with the sounds off it only puffs.
            using (Config.Set("WineClient", "ReducedParticles", true))
            using (Config.Set("WineClient", "DecorativeSounds", false))
            {
                // This player's own setting: the server's config leaves it alone.
                SynchronizationManager.Instance.ReceiveFromServer(WinemakingPlugin.PluginGuid, Config.File,
                    new Dictionary<ConfigDefinition, string> { [new ConfigDefinition("WineClient", "ReducedParticles")] = "false" });
                // The server sends ReducedParticles false, but the local true still halves the
                // puffs, to 7 or 9. With sounds off, the muted count rises and the played count
                // does not.
                int events = JokeWineFx.FartEvents, played = JokeWineFx.FartSoundsPlayed, muted = JokeWineFx.FartSoundsMuted;
                StepUntil(() => JokeWineFx.FartEvents > events);
                Assert.Equal(fx.LastFartSpecial ? 9 : 7, fx.LastPuffCount);
                Assert.Equal((played, muted + 1), (JokeWineFx.FartSoundsPlayed, JokeWineFx.FartSoundsMuted));
            }
        }

        [Fact]
        public void AtMostThreeFartsSoundAtOnceAndThreeStarsPuffARing()
        {
            // At three stars, 0.9 × 1.3 = 1.17, which is capped to the volume of 1 asserted below.
            using var loud = Config.Set("WineClient", "DecorativeVolume", 1f);   // 0.9 × 1.3, capped at 1
            var drinkers = new List<Player> { _me, Spawn(3f), Spawn(6f), Spawn(9f) };
            foreach (Player p in drinkers)
            {
                // The same seed drunk in the same frame: the same schedule.
                UnityEngine.Random.InitState(5);
                Drink(p, Fart, 3);
            }
            int events = JokeWineFx.FartEvents, played = JokeWineFx.FartSoundsPlayed, limited = JokeWineFx.FartSoundsLimited;
            StepUntil(() => JokeWineFx.FartEvents > events);
            // Four reports fire at once: three are played and the fourth is counted as limited.
            Assert.Equal((events + 4, played + 3, limited + 1), (JokeWineFx.FartEvents, JokeWineFx.FartSoundsPlayed, JokeWineFx.FartSoundsLimited));
            Assert.All(drinkers, p => Assert.Equal(32, Fx(p).LastPuffCount));
            // The 32 particles of a three-star puff are split into 22 puff particles and 10 ring
            // particles.
            Assert.Equal((22, 10), (Particles(_me, "winemaking_fart_puff").particleCount, Particles(_me, "winemaking_fart_ring").particleCount));
            Assert.Equal(1f, Source(_me, "wine_fart_").volume);
        }

        [Fact]
        public void TheFartScheduleIsTheSameForTheSameSeedAndLateReportsAreSkipped()
        {
            Assert.Equal(JokeSchedule.FartTime(42, 100, 7, 1), JokeSchedule.FartTime(42, 100, 7, 1));
            Assert.NotEqual(JokeSchedule.FartTime(42, 100, 7, 1), JokeSchedule.FartTime(43, 100, 7, 1));
            for (int stars = 0; stars <= 3; stars++)
            {
                // The first report comes 3 to 6 s after the start. The gaps between reports lie
                // between 5 − 0.5·stars and 10 − stars seconds, for example 3.5 to 7 s at three
                // stars.
                Assert.InRange(JokeSchedule.FartTime(42, 100, 0, stars), 103, 106);
                for (int i = 1; i < 20; i++)
                    Assert.InRange(JokeSchedule.FartTime(42, 100, i, stars) - JokeSchedule.FartTime(42, 100, i - 1, stars),
                        5.0 - 0.5 * stars, 10.0 - stars);
            }

            // A report more than 1.5 s late (a long frame) or due while the player sleeps is not played.
            Drink(_me, Fart);
            ZDO z = Zdo(_me);
            int seed = z.GetInt(JokeFxState.KeySeed);
            double start = z.GetLong(JokeFxState.KeyStart) / 1000.0;
            int events = JokeWineFx.FartEvents;
            // Stops 2.1 s before report 0. A single long frame then carries time past that report
            // by more than 1.5 s, so it is skipped.
            StepUntil(() => Now > JokeSchedule.FartTime(seed, start, 0) - 2.1);
            Host.Step(1, 4f);
            // Report 1 falls due while the player sleeps, so it is skipped too. The next event
            // must be report 2.
            _me.m_sleeping = true;
            StepUntil(() => Now > JokeSchedule.FartTime(seed, start, 1) + 0.1);
            _me.m_sleeping = false;
            Assert.Equal(events, JokeWineFx.FartEvents);
            StepUntil(() => JokeWineFx.FartEvents > events);
            Assert.Equal(JokeSchedule.FartTime(seed, start, 2), Fx(_me).LastFartTime, 6);
        }

        [Fact]
        public void SpecialFartsComeFromTwoAndThreeStarsSpacedAndWithoutRepeats()
        {
            var names = WineAudio.Names("wine_fart_");
            // The clip names are found in this order. Variant indices in the picks point into this
            // array.
            Assert.Equal(new[] { "wine_fart_1", "wine_fart_2", "wine_fart_3", "wine_fart_8", "wine_fart_9" }, names);
            for (int stars = 0; stars <= 3; stars++)
            {
                var picks = Enumerable.Range(0, 120).Select(i => JokeSchedule.FartChoose(77, i, stars, names)).ToList();
                var specials = picks.Where(p => p.Special).Select(p => names[p.Variant]).Distinct().OrderBy(n => n).ToArray();
                // Two stars unlock clips 1 and 9 as specials, and three stars add clip 8. Below
                // two stars there are no specials.
                Assert.Equal(stars switch { 2 => new[] { "wine_fart_1", "wine_fart_9" }, 3 => new[] { "wine_fart_1", "wine_fart_8", "wine_fart_9" }, _ => new string[0] }, specials);
                Assert.All(picks.Where(p => !p.Special), p => Assert.False(JokeSchedule.IsSpecial(names[p.Variant])));
                for (int i = 1; i < picks.Count; i++)
                {
                    // No variant comes twice in a row, and a special never follows another special
                    // within the two picks before it.
                    Assert.NotEqual(picks[i - 1].Variant, picks[i].Variant);
                    if (picks[i].Special) Assert.False(picks[i - 1].Special || i > 1 && picks[i - 2].Special);
                }
            }
            // Only special names: all taken as plain. No names: no variant.
            Assert.All(Enumerable.Range(0, 10), i => Assert.False(JokeSchedule.FartChoose(3, i, 3, new[] { "wine_fart_1", "wine_fart_8" }).Special));
            Assert.Equal(-1, JokeSchedule.FartChoose(3, 0, 3, new string[0]).Variant);
        }

        [Fact]
        public void FirefliesSparkByLevelShareTheClientsBudgetAndRestInBed()
        {
            var drinkers = new List<Player> { _me, Spawn(2f), Spawn(4f), Spawn(6f) };
            foreach (Player p in drinkers) Drink(p, Firefly, 3);
            Player weak = Spawn(8f);
            Drink(weak, Firefly, 1);
            int pairs = JokeWineFx.PairsEmitted, spirals = JokeWineFx.SpiralBursts;
            Host.Step(20);
            // Each gets its floor of 12 first, then the nearest fill up to their level's cap of 90.
            Assert.Equal(new[] { 90, 90, 90, 18, 12 }, drinkers.Append(weak).Select(p => Fx(p).SparkAllowance));
            Assert.Equal(new[] { 90, 90, 90, 18, 12 }, drinkers.Append(weak).Select(p => Fx(p).SparkMaxParticles));
            Assert.True(Fx(_me).SparksOn);
            // The main spark system gets 60 of the 90 allowance; the rest goes to the pair and
            // spiral shares of Split.
            Assert.Equal(60, Particles(_me, "winemaking_firefly_sparks").main.maxParticles);
            Assert.InRange(Particles(_me, "winemaking_firefly_sparks").particleCount, 1, 60);
            // Pairs from two stars on, spiral bursts at three only while moving.
            Assert.True(JokeWineFx.PairsEmitted > pairs);
            // A one-star drinker gets no pair system at all.
            Assert.Null(weak.transform.Find("winemaking_firefly_pairs"));
            // Nobody has moved yet, so there are no spiral bursts.
            Assert.Equal(spirals, JokeWineFx.SpiralBursts);

            // A drinker in bed turns its sparks off and drops to 0. Its 18 passes to the one-star
            // drinker, which reaches 30.
            drinkers[3].m_inBed = true;
            Host.Step(20);
            Assert.False(Fx(drinkers[3]).SparksOn);
            Assert.Equal((0, 30), (Fx(drinkers[3]).SparkAllowance, Fx(weak).SparkAllowance));

            // Moves the player 0.1 m each frame, for up to 40 frames, until a spiral burst fires.
            // The burst holds 12 particles.
            for (int i = 0; i < 40 && JokeWineFx.SpiralBursts == spirals; i++) { _me.transform.position += new Vector3(0f, 0f, 0.1f); Host.Step(); }
            Assert.Equal(12, Particles(_me, "winemaking_firefly_spiral").particleCount);
        }

        [Fact]
        public void TheFireflyBudgetIsSharedNearestFirstAndSplitByTheLevelsCaps()
        {
            // A drinker 61 m away gets 0. The others get 12 each and are then filled nearest
            // first: 78 each to the three at 1–3 m, 6 to the one at 5 m, nothing more to the one
            // at 30 m. With the last argument true, every figure is halved, from 300 to 150 in
            // all.
            Assert.Equal(new[] { 12, 0, 18, 90, 90, 90 },
                FireflyTiers.Allocate(new[] { 30f, 61f, 5f, 1f, 2f, 3f }, new[] { 0, 3, 1, 3, 3, 3 }, false));
            Assert.Equal(new[] { 45, 45, 45, 9, 6 },
                FireflyTiers.Allocate(new[] { 1f, 2f, 3f, 4f, 5f }, new[] { 3, 3, 3, 3, 3 }, true));
            FireflyTiers.Split(3, 45, out int main, out int pairs, out int spiral);
            // The three parts of Split add up to the allowance. Below three stars the spiral share
            // is 0.
            Assert.Equal((30, 6, 9), (main, pairs, spiral));
            FireflyTiers.Split(2, 75, out main, out pairs, out spiral);
            Assert.Equal((63, 12, 0), (main, pairs, spiral));
        }

        [Fact]
        public void SkaldsSingTheirPartsWithTheirLeaderAndTheThreeNearestAreHeard()
        {
            var party = new List<Player> { _me, Spawn(3f), Spawn(6f) };
            foreach (Player p in party) Drink(p, Skald, 3);

            // The party declares one slot; each voice starts on it with its part, id by id round the clips.
            StepUntil(() => Sing(_me) >= 0);
            int first = Sing(_me);
            Assert.All(party, p => Assert.Equal(first, Sing(p)));
            StepUntil(() => party.All(p => Fx(p).VoicePlaying));
            var byId = party.OrderBy(p => p.GetPlayerID()).ToList();
            // Ordered by player ID, the parts alternate 0, 1, 0. Each part plays clip wine_skald_
            // followed by part + 1.
            Assert.Equal(new[] { 0, 1, 0 }, byId.Select(p => Fx(p).VoicePart));
            Assert.All(party, p => Assert.Equal("wine_skald_" + (Fx(p).VoicePart + 1), Source(p, "wine_skald_").clip.name));
            // With three voices, each voice plays at 0.64 divided by √3.
            Assert.Equal(0.64f / Mathf.Sqrt(3f), Source(_me, "wine_skald_").volume, 5);

            // A late drinker within reach waits for the leader's next phrase, however ready it is itself.
            Player late = Spawn(9f);
            Drink(late, Skald, 2);
            StepUntil(() => Sing(late) >= 0);
            // The late drinker joins one period after the first slot, on the party's next phrase.
            // Every other member moves to that slot as well.
            Assert.Equal(first + SkaldSong.PeriodSlots(3), Sing(late));
            Assert.All(party, p => Assert.Equal(Sing(late), Sing(p)));
            StepUntil(() => Fx(late).VoicePart >= 0);
            Host.Step(5);
            Assert.Equal(new[] { 0, 1, 0, 1 }, party.Append(late).OrderBy(p => p.GetPlayerID()).Select(p => Fx(p).VoicePart));
            // Of four singers, the three nearest the listener are heard.
            Assert.All(party, p => Assert.True(Fx(p).VoicePlaying));
            // Three of the four voices are heard; the late drinker's is the one left out.
            Assert.False(Fx(late).VoicePlaying);

            // A singer who starts sneaking stops its phrase.
            int phrase = Sing(_me);
            // Waits until a second into the phrase before crouching, so the stop is recorded
            // against that phrase.
            StepUntil(() => Now > SkaldSong.SlotStart(phrase) + 1);
            party[1].m_crouching = true;
            Host.Step(5);
            Assert.Equal((phrase, "sneaking"), (Zdo(party[1]).GetInt(JokeFxState.KeySingStop), SkaldSong.LastRefusal));
            // The leader's stop value stays at -1; only the crouching singer stops.
            Assert.Equal(-1, Zdo(_me).GetInt(JokeFxState.KeySingStop));
        }

        [Fact]
        public void ASkaldCannotSingDeadAsleepSwimmingSneakingFightingOrTeleporting()
        {
            Drink(_me, Skald, 3);
            var states = new (string reason, Action<bool> set)[]
            {
                ("dead", on => _me.m_dead = on), ("sleeping", on => _me.m_inBed = on), ("swimming", on => _me.m_swimming = on),
                ("sneaking", on => _me.m_crouching = on), ("combat", on => _me.m_lastCombatTimer = on ? 0f : 999f),
                ("teleporting", on => _me.m_teleporting = on),
            };
            int last = -1;
            foreach (var (reason, set) in states)
            {
                // Each state is tried on a new slot, at least half a second in, so every reason is
                // recorded against its own phrase.
                StepUntil(() => Sing(_me) > last && Now > SkaldSong.SlotStart(Sing(_me)) + 0.5);
                last = Sing(_me);
                set(true);
                Host.Step(5);
                Assert.Equal((last, reason), (Zdo(_me).GetInt(JokeFxState.KeySingStop), SkaldSong.LastRefusal));
                set(false);
            }
        }

        [Fact]
        public void ASkaldVoiceFadesOutEvenlyWhenTheWineEnds()
        {
            Drink(_me, Skald, 3);
            StepUntil(() => Fx(_me).VoicePlaying);
            AudioSource voice = Source(_me, "wine_skald_");
            float from = voice.volume;
            int stopped = JokeWineFx.VoicesStopped;
            Drink(_me, Meadow);
            StepUntil(() => JokeWineFx.VoicesStopped > stopped);
            Host.Step();
            // Once stopped, the voice loses 1/7 of its starting volume each frame: 6/7, then 5/7.
            // It reaches zero and stops playing within the next six frames.
            Assert.Equal(from * 6 / 7, voice.volume, 4);
            Host.Step();
            Assert.Equal(from * 5 / 7, voice.volume, 4);
            Host.Step(6);
            Assert.False(voice.isPlaying);
        }
    }
}
