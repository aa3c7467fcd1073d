/*
 * Checks what the Tailwind wine does to ships. Drinking it speeds up the sail, each puff adds a
 * gust, the sail cloth puffs out, and the tooltip follows synced config; the pure math underneath
 * is checked too. Each test gets a new instance: the constructor snapshots the player's custom
 * data, clears status effects and spawns a ship at full sail, and Dispose undoes all of it. Tests
 * advance time with Host.Step and read the ship's last force through Pushed. They compare that
 * force with Plain scaled by the square of a speed factor.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.JokeWines;
using Winemaking.Features.TailwindSail;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class TailwindTests : IDisposable
    {
        /// <summary>The sail force of the catalog's ship in the host's wind (0.5 astern) at full sail
        /// over one physics step: 0.5 × 200 × 0.02.</summary>
        private const float Plain = 2f;

        private readonly Player _player;
        private readonly Ship _ship;
        private readonly Dictionary<string, string> _journal;

        /// <summary>The local player sober, standing on a new ship under full sail.</summary>
        public TailwindTests()
        {
            _player = Cellar.Player;
            // A copy, so changes the wine makes to m_customData leave this snapshot intact for
            // Dispose to put back.
            _journal = new Dictionary<string, string>(_player.m_customData);
            _player.GetSEMan().RemoveAllStatusEffects(true);
            // Spawned one unit below the player with an identity rotation, so the player stands
            // aboard and the ship's forward is world +z.
            _ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), _player.transform.position - Vector3.up, Quaternion.identity).GetComponent<Ship>();
            // Three Forward calls raise the sail to full; the headwind test's Backward calls step
            // it down to half sail and then to oars.
            for (int i = 0; i < 3; i++) _ship.Forward();
        }

        /// <summary>The ship goes; the player is left sober, without the wine and with the journal it had.</summary>
        public void Dispose()
        {
            _player.GetSEMan().RemoveAllStatusEffects(true);
            _player.GetInventory().RemoveAll();
            _player.m_customData = _journal;
            Cellar.Remove(_ship);
            // Undoes the headwind test's change to the wind direction.
            EnvMan.instance.m_windDir = Vector3.forward;
        }

        /// <summary>Drinks a Tailwind wine of the given stars; returns its first puff's time.</summary>
        private double DrinkTailwind(int stars = 0)
        {
            ItemDrop.ItemData item = Cellar.Bottle(Cellar.Must(6, ("dark", 6), ("raspberry", 3), ("blueberry", 3)));
            WineData d = Cellar.Read(item);
            // Setting Aged to exactly the threshold for the requested stars makes the wine count
            // as that quality; 0 stars is young.
            d.Aged = d.Params.Threshold(stars);
            d.Stars = stars;
            d.WriteTo(item);
            _player.GetInventory().AddItem(item);
            Assert.True(_player.ConsumeItem(_player.GetInventory(), item, true));
            ZDO zdo = _player.GetComponent<ZNetView>().GetZDO();
            // A KeyFx of 1 shows the effect started on the player's ZDO. Its seed and start time
            // (milliseconds, converted to seconds) predict the first puff.
            Assert.Equal(1, zdo.GetInt(JokeFxState.KeyFx));
            return JokeSchedule.FartTime(zdo.GetInt(JokeFxState.KeySeed), zdo.GetLong(JokeFxState.KeyStart) / 1000.0, 0, stars);
        }

        private static double Now => ZNet.instance.GetTimeSeconds();

        /// <summary>
        /// Stops on the first step at or past the given time, so it can overshoot by up to one
        /// step.
        /// </summary>
        private static void StepTo(double time) { while (Now < time) Host.Step(); }

        /// <summary>The force the ship pushed on its last physics step.</summary>
        private Vector3 Pushed()
        {
            List<(Vector3 force, Vector3 at, ForceMode mode)> forces = _ship.GetComponent<Rigidbody>().Forces;
            Vector3 last = forces[^1].force;
            // Clearing the list means the next call sees only forces pushed after this one.
            forces.Clear();
            return last;
        }

        /// <summary>
        /// A speed factor of 1.04 becomes a force factor of 1.0816, so Plain becomes 2.1632.
        /// </summary>
        private static float Squared(float speed) => speed * speed;

        [Fact]
        public void ATailwindDrinkerAboardSpeedsTheSailUpAndEachPuffGusts()
        {
            // Baseline before drinking: the ship's own sail force.
            Host.Step(5);
            Assert.Equal(Plain, Pushed().z, 4);

            double puff = DrinkTailwind();
            Host.Step(55); // eased in over a second of physics steps, before the first puff
            Assert.True(Now < puff);
            // Taken before the first puff, so only the young 4% applies: 2 × 1.0816.
            Assert.Equal(Plain * Squared(1.04f), Pushed().z, 4);

            StepTo(puff + 0.8); // the gust at its full 10% for a moment
            // The 4% boost plus the 10% gust gives 1.14, so the force is 2 × 1.2996 = 2.5992.
            Assert.Equal(Plain * Squared(1.14f), Pushed().z, 4);

            _player.GetSEMan().RemoveAllStatusEffects(true);
            Host.Step(60);
            // Once the effect is removed, 60 steps let the boost fall back to the plain force.
            Assert.Equal(Plain, Pushed().z, 4);
        }

        [Fact]
        public void TheBoostIsCappedAtMaxBoostAndOffWithSailEnabledFalse()
        {
            double puff = DrinkTailwind();
            // Config.Set restores the old value when its scope ends. A MaxBoost of 10 caps 4% +
            // 10% at 10%, giving 2 × 1.21.
            using (Config.Set("Tailwind", "MaxBoost", 10f))
            {
                StepTo(puff + 0.8);
                Assert.Equal(Plain * Squared(1.10f), Pushed().z, 4);
            }
            using (Config.Set("Tailwind", "SailEnabled", false))
            {
                // One step is enough, because turning SailEnabled off drops the boost at once
                // without easing out.
                Host.Step();
                Assert.Equal(Plain, Pushed().z, 4);
            }
        }

        [Fact]
        public void AgainstTheWindFullSailBeatsTheOarsByItsOwnWindAndHalfSailHalfAsMuch()
        {
            // Blows toward +x and −z, so it pushes against the ship's +z heading and also pulls
            // sideways.
            EnvMan.instance.m_windDir = new Vector3(1f, 0f, -1f).normalized;
            Host.Step();
            Vector3 headwind = Pushed();
            Assert.True(headwind.z < 0f);

            DrinkTailwind();
            Host.Step(55);
            // Young: 105% of the oars' speed, the 4% boost on top; the wind's sideways pull is kept.
            Vector3 full = Pushed();
            // The sideways component is scaled by the same boost.
            Assert.Equal(headwind.x * Squared(1.04f), full.x, 4);
            _ship.Backward();
            Host.Step();
            Vector3 half = Pushed();
            _ship.Backward();
            Host.Step();
            Vector3 oars = Pushed();
            // At full sail against the wind the speed is 1.05 × 1.04 = 1.092 times the oars'
            // speed, so the force ratio is 1.092².
            Assert.Equal(Squared(1.05f * 1.04f), full.z / oars.z, 4);
            // Half sail gets half of full sail's forward force.
            Assert.Equal(full.z / 2f, half.z, 4);
        }

        [Fact]
        public void TheSailPuffsOutOnEachPuffWhileTheSailIsUp()
        {
            double puff = DrinkTailwind();
            StepTo(puff - 0.2);
            TailwindSailCloth cloth = TailwindSailCloth.For(_ship);
            // Before the puff, the cloth has no wind.
            Assert.Equal(0f, cloth.Wind);

            StepTo(puff + 0.8);
            Assert.Equal(TailwindSailCloth.PuffWind, cloth.Wind);
            Assert.True(cloth.Zone.enabled && cloth.Zone.isAddition);
            Assert.Equal(_ship.m_mastObject.transform, cloth.Zone.transform.parent);
            // The zone blows along the ship's heading.
            Assert.Equal(_ship.transform.forward, cloth.Zone.direction);

            // Either switch alone stops the puff; each scope restores its key before the next one
            // is tried.
            foreach (var (section, key) in new[] { ("WineClient", "SailPuffs"), ("Tailwind", "SailEnabled") })
                using (Config.Set(section, key, false))
                {
                    Host.Step();
                    Assert.Equal(0f, cloth.Wind);
                    Assert.False(cloth.Zone.enabled);
                }
        }

        [Fact]
        public void TheTailwindConfigIsSyncedAndTheTooltipFollowsIt()
        {
            DrinkTailwind();
            var se = (SE_Wine)_player.GetSEMan().GetStatusEffect(SE_Wine.Hash);
            ConfigFile file = Config.File;
            using (Config.Set("Tailwind", "SailBoostYoung", 4f))
            using (Config.Set("WineClient", "SailPuffs", true))
            {
                Assert.Contains("Ship under sail: +4% speed", Cellar.Plain(se.GetTooltipString()));
                // Simulates the server sending both values.
                SynchronizationManager.Instance.ReceiveFromServer(WinemakingPlugin.PluginGuid, file, new Dictionary<ConfigDefinition, string>
                {
                    [new ConfigDefinition("Tailwind", "SailBoostYoung")] = "12",
                    [new ConfigDefinition("WineClient", "SailPuffs")] = "false",
                });
                // At 0 stars the boost reads the synced young value, 12, as a fraction.
                Assert.Equal(0.12f, TailwindSailMath.Boost(TailwindSailConfig.Params, 0), 5);
                // SailPuffs keeps its local true, because the received value is not applied to it.
                Assert.True(Config.Entry<bool>("WineClient", "SailPuffs").Value);
                string tip = Cellar.Plain(se.GetTooltipString());
                Assert.Contains("Ship under sail: +12% speed", tip);
                // 1.05 × 1.12 = 1.176, which the tooltip shows as 18%.
                Assert.Contains("Against the wind: 18% faster than rowing", tip);
            }
            using (Config.Set("Tailwind", "SailEnabled", false))
            {
                string tip = Cellar.Plain(se.GetTooltipString());
                Assert.DoesNotContain("Ship under sail", tip);
                // With the sail off, the tooltip falls back to the wine's plain effect text.
                Assert.Contains(Cellar.Plain(TailwindSailText.PlainEffectToken), tip);
            }
        }

        [Fact]
        public void TheMathCapsTheSumShapesTheGustAndLiftsOnlyAlongTheCourse()
        {
            var p = new TailwindParams();
            // With default params, 0.08 + 0.3 = 0.38 is capped at 0.3.
            Assert.Equal(0.3f, TailwindSailMath.Total(p, 0.08f, 0.3f), 5);
            // A negative sum floors at 0.
            Assert.Equal(0f, TailwindSailMath.Total(p, -0.1f, 0f));

            Assert.Equal(0f, TailwindSailMath.GustShape(-0.01, 2f));
            Assert.Equal(0f, TailwindSailMath.GustShape(0.0, 2f));
            // Halfway at 0.15 s and full at 1.0 s; it is 0 at or before 0 s, back to 0 at the 2 s
            // end, and 0 whenever the duration is 0.
            Assert.Equal(0.5f, TailwindSailMath.GustShape(0.15, 2f), 5);
            Assert.Equal(1f, TailwindSailMath.GustShape(1.0, 2f));
            Assert.Equal(0f, TailwindSailMath.GustShape(2.0, 2f));
            Assert.Equal(0f, TailwindSailMath.GustShape(1.0, 0f));

            // Only the component along the course is raised: z goes from −1 to 3, a lift of 4, and
            // x is untouched.
            Vector3 lifted = TailwindSailMath.LiftToCourse(new Vector3(2f, 0f, -1f), Vector3.forward, 3f, out float lift);
            Assert.Equal((new Vector3(2f, 0f, 3f), 4f), (lifted, lift));
            // A force already at least 3 along the course is returned unchanged, with a lift of 0.
            Assert.Equal(new Vector3(0f, 0f, 5f), TailwindSailMath.LiftToCourse(new Vector3(0f, 0f, 5f), Vector3.forward, 3f, out lift));
            Assert.Equal(0f, lift);
        }
    }
}
