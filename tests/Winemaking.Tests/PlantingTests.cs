/*
 * Tests the grape vines: building the trellis with the hammer, then planting, growing, harvesting,
 * pruning, digging up and demolishing through the cultivator and slot interaction. Each test opens
 * a Garden at its own x. The Garden spawns a trellis, stands the player 3 m in front and forces
 * the ground to read as cultivated through the Heightmap hook. Placement is driven by aiming and
 * pressing Attack, and results are read from centre messages, inventory counts and the trellis ZDO
 * keys suffixed with the slot index. Disposing the Garden resets the hooks, destroys whatever it
 * spawned along with drops within 4 m, and moves the player back to the origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Planting;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class PlantingTests
    {
        /// <summary>
        /// The name of the pale vine planting piece. It goes in both Hold and Place calls.
        /// </summary>
        private const string Light = "Winemaking_PlantVineLight";
        /// <summary>
        /// World seconds per day. The hover texts agree: 1.5 days is shown as 1 d 12 h.
        /// </summary>
        private static readonly double Day = 1200.0;

        [Fact]
        public void TheHammerBuildsATrellisThatCostsTheConfiguredWood()
        {
            using var g = new Garden(0f, trellis: false);
            g.Hold("Hammer", PlantingPrefabs.TrellisPrefab);
            g.Give("Wood", 10);
            g.Give("RoundLog", 2);
            // A successful placement shows no centre message.
            Assert.Null(g.Place(g.At));

            // The built trellis is the one that has a ZDO and stands at the aimed spot. Adopt
            // makes the Garden destroy it.
            Trellis trellis = g.Adopt(Object.FindObjectsOfType<Trellis>().Single(t => t.GetComponent<ZNetView>().GetZDO() != null && Vector3.Distance(t.transform.position, g.At) < 0.01f));
            // All 10 wood and both round logs are spent.
            Assert.Equal(0, g.Count("$item_wood") + g.Count("$item_roundlog"));
            Assert.Equal(new[] { 0, 1 }, trellis.GetComponentsInChildren<VineSlot>(true).Select(s => s.Index));
            Assert.Equal(4, trellis.GetComponentsInChildren<Transform>(true).Count(t => t.CompareTag("snappoint")));
            Assert.Equal(2, trellis.GetComponentsInChildren<BoxCollider>(true).Count(c => c.name.StartsWith("collider_post")));
            Assert.Equal(4, trellis.transform.Find("model").childCount);

            Piece piece = PieceManager.Instance.GetPiece(PlantingPrefabs.TrellisPrefab).Piece;
            // The configured wood cost changes the piece's recipe while it is set. Once disposed,
            // the cost is back to 10.
            using (Config.Set("Planting", "TrellisWood", 4))
                Assert.Equal(4, piece.m_resources.Single(r => r.m_resItem.name == "Wood").m_amount);
            Assert.Equal(10, piece.m_resources.Single(r => r.m_resItem.name == "Wood").m_amount);

            PieceTable cultivator = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (GrapeVariety v in GrapeVariety.All)
            {
                // Every grape variety has a cultivator piece that costs exactly one of its
                // cuttings.
                Piece plant = cultivator.m_pieces.Select(p => p.GetComponent<Piece>()).Single(p => p.GetComponent<PlantingPiece>()?.VarietyId == v.Id);
                Assert.Equal((v.CuttingPrefab, 1), (plant.m_resources.Single().m_resItem.name, plant.m_resources.Single().m_amount));
            }
        }

        [Fact]
        public void ThePreviewSnapsToTheFreeSideAndTellsWhyAndTheBiome()
        {
            using var g = new Garden(20f);
            Heightmap.CultivatedAt = _ => false;
            g.Hold("Cultivator", Light);
            // The aim is a little off side 0; the ghost still snaps exactly onto that side's
            // ground point.
            g.Aim(g.Ground(0) + new Vector3(0.4f, 0f, -0.3f));
            Host.Step(2);
            Player player = g.Player;
            Assert.Equal(g.Ground(0), player.m_placementGhost.transform.position);
            Assert.Equal(Player.PlacementStatus.NeedCultivated, player.m_placementStatus);
            Assert.Equal("Plant pale vine\n<color=#ff7060>The soil under this side is not cultivated</color>\n<color=#cccccc>Native biome ([biome_meadows]): bunches +1</color>",
                Hud.instance.m_hoverName.text);

            Heightmap.CultivatedAt = _ => true;
            // A swamp is not native to this variety, but planting there is still valid. The hover
            // shows the native biome for comparison.
            Heightmap.BiomeAt = _ => Heightmap.Biome.Swamp;
            Host.Step(2);
            Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);
            Assert.Contains("Free place, soil cultivated", Hud.instance.m_hoverName.text);
            Assert.Contains("Biome: [biome_swamp] (native: [biome_meadows])", Hud.instance.m_hoverName.text);
        }

        [Fact]
        public void PlantingACuttingWritesTheSlotIntoTheTrellis()
        {
            using var g = new Garden(40f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 2);
            // Planting side 1 spends one of the two cuttings. The routed RPCs are sent even though
            // the trellis is local.
            g.Plant(1, Light);

            Assert.Equal(1, g.Count(GrapeVariety.Light.CuttingToken));
            Assert.Contains("Winemaking_TrellisPlant", ZRoutedRpc.instance.Sent);
            Assert.Contains("Winemaking_PlantingResult", ZRoutedRpc.instance.Sent);
            ZDO zdo = g.Zdo;
            // Side 1 holds the variety while side 0 stays an empty string. The native and refund
            // flags are set, the yield is 4, and the ripe time is 1.5 days, 1800 s, after
            // planting.
            Assert.Equal("light", zdo.GetString("wm_vine_variety1"));
            Assert.Equal("", zdo.GetString("wm_vine_variety0"));
            Assert.True(zdo.GetBool("wm_vine_native1") && zdo.GetBool("wm_vine_refund1"));
            Assert.Equal(4, zdo.GetInt("wm_vine_yield1"));
            Assert.Equal(TimeSpan.FromSeconds(1.5 * Day).Ticks, zdo.GetLong("wm_vine_ripe1") - zdo.GetLong("wm_vine_planted1"));
        }

        [Fact]
        public void TheVineGrowsWithWorldTimeAndShowsItsStage()
        {
            using var g = new Garden(60f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            g.Plant(0, Light);
            // Puts the cultivator away so the hover text comes from the slot, not from a placement
            // preview.
            g.Hold(null, null);
            Host.Step(21);
            Assert.NotNull(g.Trellis.transform.Find("vine_0/sapling"));

            g.Aim(g.Ground(0) + new Vector3(0f, 0.35f, 0f));
            Host.Step();
            Assert.Equal("Pale vine (cutting)\nFirst harvest in about 1 d 12 h\n<color=#b8d890>Native biome ([biome_meadows]): bunches +1</color>\n"
                + "[<color=yellow><b>[KEY_AltPlace] + [KEY_Use]</b></color>] Dig up (returns 1 cutting)", Hud.instance.m_hoverName.text);

            // At 60% of the growth time, 720 s are left. That is 0.6 d or 14.4 h, shown as about
            // 15 h.
            Host.AdvanceWorldTime(0.6 * 1.5 * Day);
            Assert.StartsWith("Pale vine (young)\nFirst harvest in about 15 h", g.Slot(0).GetHoverText());

            Host.AdvanceWorldTime(0.4 * 1.5 * Day);
            Host.Step(21);
            // The ripe vine shows one bunch model for each unit of yield.
            Assert.Equal(4, g.Trellis.transform.Find("vine_0/bunches").childCount);
            Assert.StartsWith("Pale vine (ripe)\nBunches: 4\n[<color=yellow><b>[KEY_Use]</b></color>] Harvest", g.Slot(0).GetHoverText());

            // The trellis itself shows both sides, named from where the camera stands.
            g.Aim(g.At + new Vector3(-1.1f, 1f, 0f));
            Host.Step();
            Assert.Equal("Vine trellis\nThis side: Pale vine — ripe\nOther side: free — cultivate the soil and plant a cutting with the cultivator\n"
                + "<color=#aaaaaa>Demolishing returns one cutting per planted vine; ripe grapes are lost</color>", Hud.instance.m_hoverName.text);
        }

        [Fact]
        public void HarvestingARipeVineDropsScaledGrapesAndRaisesFarming()
        {
            using var g = new Garden(80f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            g.Plant(0, Light);
            Host.AdvanceWorldTime(1.5 * Day);
            float farming = g.Player.GetSkillLevel(Skills.SkillType.Farming);

            // Too far for the trellis owner: nothing happens.
            g.Player.transform.position = g.At + new Vector3(0f, 0f, -9f);
            Assert.True(g.Slot(0).Interact(g.Player, false, false));
            Assert.Equal("Too far away", g.LastMessage());
            Assert.Equal(0, g.Dropped(GrapeVariety.Light.GrapePrefab));

            g.Player.transform.position = g.At + new Vector3(0f, 0f, -3f);
            // The resource rate is global, so finally puts it back. At rate 2 the yield of 4
            // becomes 8 grapes.
            Game.m_resourceRate = 2f;
            try { Assert.True(g.Slot(0).Interact(g.Player, false, false)); }
            finally { Game.m_resourceRate = 1f; }
            Assert.Equal(8, g.Dropped(GrapeVariety.Light.GrapePrefab));
            Assert.Equal(farming + 1f, g.Player.GetSkillLevel(Skills.SkillType.Farming));
            Assert.Equal("Harvested: Pale grapes ×8", g.LastMessage(MessageHud.MessageType.TopLeft));
            // A harvest sets the next ripe time 2 days, 2400 s, from now.
            Assert.Equal(ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(2 * Day).Ticks, g.Zdo.GetLong("wm_vine_ripe0"));
            Assert.StartsWith("Pale vine (harvested)\nGrapes ripen again in about 2 d 0 h", g.Slot(0).GetHoverText());
        }

        [Fact]
        public void PruningARipeVineDropsACuttingAndHalfTheGrapes()
        {
            using var g = new Garden(100f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            g.Plant(0, Light);
            Host.AdvanceWorldTime(1.5 * Day);

            // The third argument selects pruning. It drops one cutting and half the yield: 4
            // grapes become 2.
            Assert.True(g.Slot(0).Interact(g.Player, false, true));
            Assert.Equal(1, g.Dropped(GrapeVariety.Light.CuttingPrefab));
            Assert.Equal(2, g.Dropped(GrapeVariety.Light.GrapePrefab));
            Assert.Equal("Pruned: Pale vine cutting ×1, Pale grapes ×2", g.LastMessage(MessageHud.MessageType.TopLeft));
            Assert.Equal(ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(2 * Day).Ticks, g.Zdo.GetLong("wm_vine_ripe0"));
        }

        [Fact]
        public void AnUnripeVineIsDugUpOnASecondPressWithinFourSeconds()
        {
            using var g = new Garden(120f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            g.Plant(0, Light);

            Assert.False(g.Slot(0).Interact(g.Player, false, false));
            Assert.Equal("Not ripe yet", g.LastMessage());
            // An unripe vine refuses a plain press. An alternate press only arms the dig-up.
            Assert.False(g.Slot(0).Interact(g.Player, false, true));
            Assert.Equal("Press again to dig up the vine", g.LastMessage());
            Host.Step(81);
            // After 81 frames the window has passed, so this press only arms the dig-up again; the
            // vine stays.
            Assert.False(g.Slot(0).Interact(g.Player, false, true));
            Assert.Equal("light", g.Zdo.GetString("wm_vine_variety0"));

            Host.Step(20);
            // Twenty frames later the press falls within the window and digs the vine up,
            // returning its cutting.
            Assert.True(g.Slot(0).Interact(g.Player, false, true));
            Assert.Equal("", g.Zdo.GetString("wm_vine_variety0"));
            Assert.Equal(1, g.Dropped(GrapeVariety.Light.CuttingPrefab));
            Assert.Equal("Vine dug up: Pale vine cutting ×1", g.LastMessage(MessageHud.MessageType.TopLeft));
        }

        [Fact]
        public void ADemolishedTrellisGivesBackACuttingPerRefundableVine()
        {
            using var g = new Garden(140f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            g.Plant(0, Light);
            // With no build cost set, side 1 is planted without paying a cutting, so it is not
            // marked refundable.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            g.Plant(1, Light);
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
            Assert.False(g.Zdo.GetBool("wm_vine_refund1"));

            // The ZDO is kept because the trellis object is gone after removal.
            ZDO zdo = g.Zdo;
            g.Trellis.GetComponent<WearNTear>().Remove();
            Host.Step();
            Assert.True(g.Trellis == null);
            Assert.Equal(("", ""), (zdo.GetString("wm_vine_variety0"), zdo.GetString("wm_vine_variety1")));
            // Only side 0 was refundable, so demolishing drops one cutting.
            Assert.Equal(1, g.Dropped(GrapeVariety.Light.CuttingPrefab));
        }

        [Fact]
        public void AStrayPlantingPieceInTheWorldRemovesItself()
        {
            using var g = new Garden(160f, trellis: false);
            // A planting piece placed straight into the world removes itself and logs the reason.
            GameObject stray = g.Spawn(Light, g.At);
            Host.Step();
            Assert.True(stray == null);
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("planting piece is not a world object"));
        }

        [Fact]
        public void TheGroundAndTheClimateRefuseAPlanting()
        {
            using var g = new Garden(180f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            g.Hold("Cultivator", Light);
            // 4 m from the trellis there is no trellis side to plant.
            Assert.Equal("Aim at a free side of a vine trellis", g.Refused(g.At + new Vector3(4f, 0f, 0f)));
            Heightmap.CultivatedAt = _ => false;
            Assert.Equal("The soil under this side is not cultivated", g.Refused(g.Ground(0)));
            Heightmap.CultivatedAt = _ => true;
            foreach (var (biome, reason) in new[] { (Heightmap.Biome.Ocean, "Under water"), (Heightmap.Biome.Mountain, "Too cold for a vine"), (Heightmap.Biome.AshLands, "Too hot for a vine") })
            {
                Heightmap.BiomeAt = _ => biome;
                Assert.Equal(reason, g.Refused(g.Ground(0)));
            }
            // A shield keeps the cold away.
            Heightmap.BiomeAt = _ => Heightmap.Biome.Mountain;
            // An object with a shield generator at the trellis makes Mountain planting valid
            // again.
            g.Spawn(null, g.At).AddComponent<ShieldGenerator>();
            Host.Step();
            Assert.Equal(Player.PlacementStatus.Valid, g.Player.m_placementStatus);
        }

        [Fact]
        public void NoBuildPlacesWardsAndDungeonsRefuseAPlanting()
        {
            using var g = new Garden(200f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            g.Hold("Cultivator", Light);
            GameObject place = g.Spawn(null, g.At + new Vector3(5f, 0f, 0f));
            // A location 5 m away turns the spot into a no-build zone.
            place.AddComponent<Location>();
            Assert.Equal("[msg_nobuildzone]", g.Refused(g.Ground(0)));
            Object.Destroy(place);

            GameObject ward = g.Spawn(null, g.At + new Vector3(5f, 0f, 0f));
            ward.AddComponent<ZNetView>();
            // An enabled ward created by another player id blocks the planting until the player is
            // permitted.
            ward.AddComponent<Piece>().SetCreator(777L);
            ward.AddComponent<PrivateArea>().SetEnabled(true);
            Assert.Equal("[msg_privatezone]", g.Refused(g.Ground(0)));
            ward.GetComponent<PrivateArea>().AddPermitted(g.Player.GetPlayerID(), g.Player.GetPlayerName());
            Host.Step();
            Assert.Equal(Player.PlacementStatus.Valid, g.Player.m_placementStatus);

            // A trellis in a dungeon, high above the world: the aim rests on its post.
            Vector3 deep = g.At + new Vector3(10f, 5000f, 0f);
            g.Spawn(PlantingPrefabs.TrellisPrefab, deep);
            g.Player.transform.position = deep + new Vector3(0f, 0f, -3f);
            Host.Step();
            Assert.Equal("[msg_notindungeon]", g.Refused(deep + new Vector3(-1f, 1f, 0f)));
        }

        [Fact]
        public void TakenSidesAndObstaclesRefuseAPlanting()
        {
            using var g = new Garden(220f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 3);
            g.Plant(0, Light);
            // Aiming 1 m past side 0 still targets that side, which is already planted.
            Assert.Equal("This side of the trellis is already planted", g.Refused(g.Ground(0) + new Vector3(0f, 0f, -1f)));
            g.Plant(1, Light);
            Assert.Equal("Both sides of this trellis are planted", g.Refused(g.Ground(0)));

            // A second trellis beside the first: its sides are too close to the planted ones.
            Trellis next = g.Spawn(PlantingPrefabs.TrellisPrefab, g.At + new Vector3(0.5f, 0f, 0f)).GetComponent<Trellis>();
            Host.Step();
            Assert.Equal("Too close to another vine", g.Refused(g.Ground(0) + new Vector3(0.5f, 0f, 0f)));
            ZNetScene.instance.Destroy(g.Trellis.gameObject);

            Vector3 slot = g.Ground(0) + new Vector3(0.5f, 0f, 0f);
            // A box on the piece layer with a Piece reads as a building. On the Default layer it
            // is an obstacle. On the piece layer 3 m up it is a roof.
            GameObject box = g.Block(slot + Vector3.up * 0.5f, "piece");
            box.AddComponent<Piece>();
            Assert.Equal("Inside another building", g.Refused(slot));
            Object.Destroy(box);
            box = g.Block(slot + Vector3.up * 0.5f, "Default");
            Assert.Equal("Too little space: something is in the way", g.Refused(slot));
            Object.Destroy(box);
            g.Block(slot + Vector3.up * 3f, "piece");
            Assert.Equal("Under a roof: a vine needs open sky", g.Refused(slot));
            // None of the refusals planted anything on the second trellis.
            Assert.Equal("", next.GetComponent<ZNetView>().GetZDO().GetString("wm_vine_variety0"));
        }

        [Fact]
        public void ARefusalOrNoAnswerFromTheTrellisOwnerGivesTheCuttingBack()
        {
            using var g = new Garden(240f);
            g.Give(GrapeVariety.Light.CuttingPrefab, 1);
            // The trellis belongs to another peer: the request goes out on the network.
            g.Zdo.SetOwner(2L);
            try
            {
                g.Plant(0, Light);
                Assert.Equal(0, g.Count(GrapeVariety.Light.CuttingToken));
                object[] sent = ZRoutedRpc.instance.Outbox.Last(o => o.target == 2L && o.name == "Winemaking_TrellisPlant").args;
                // The reply echoes the request's fourth argument. A SlotTaken result gives the
                // cutting back.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "Winemaking_PlantingResult",
                    sent[3], (int)VineAction.Plant, (int)PlantResult.SlotTaken, 0, "light");
                Assert.Equal(1, g.Count(GrapeVariety.Light.CuttingToken));
                Assert.Equal("This side of the trellis is already planted", g.LastMessage());

                g.Plant(0, Light);
                Assert.Equal(0, g.Count(GrapeVariety.Light.CuttingToken));
                // With no reply at all, the cutting is returned by the time 170 frames have
                // passed.
                Host.Step(170);
                Assert.Equal(1, g.Count(GrapeVariety.Light.CuttingToken));
                Assert.Equal("The trellis did not respond; the cutting was returned", g.LastMessage());
            }
            finally { g.Zdo.SetOwner(ZDOMan.GetSessionID()); }
        }

        /// <summary>A plot by a trellis (at x, z 100 on the ground) with the player 3 m in front of
        /// it and the ground cultivated; everything is put back on dispose.</summary>
        private sealed class Garden : IDisposable
        {
            public readonly Player Player = World.Player;
            public readonly Vector3 At;
            public readonly Trellis Trellis;
            private readonly List<GameObject> _spawned = new();

            public Garden(float x, bool trellis = true)
            {
                // Each test passes its own x, so the 4 m drop clearing in Dispose does not reach
                // another plot.
                At = new Vector3(x, 32f, 100f);
                // Tests that need uncultivated ground replace this hook. Dispose sets it back to
                // false.
                Heightmap.CultivatedAt = _ => true;
                Player.transform.position = At + new Vector3(0f, 0f, -3f);
                if (trellis) Trellis = Spawn(PlantingPrefabs.TrellisPrefab, At).GetComponent<Trellis>();
                Host.Step();
            }

            public ZDO Zdo => Trellis.GetComponent<ZNetView>().GetZDO();
            /// <summary>
            /// Side 0's ground point is 0.35 m toward the player, on −z; side 1 is 0.35 m on +z.
            /// </summary>
            public Vector3 Ground(int slot) => At + new Vector3(0f, 0f, slot == 0 ? -0.35f : 0.35f);
            public VineSlot Slot(int i) => Trellis.transform.Find("slot" + i).GetComponent<VineSlot>();

            /// <summary>A registered prefab placed in the world (or an empty object for null).</summary>
            public GameObject Spawn(string prefab, Vector3 at)
            {
                // With a null prefab, an empty object is made; the next line moves it to the
                // target point.
                GameObject go = prefab == null ? new GameObject("host") : Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
                go.transform.position = at;
                _spawned.Add(go);
                return go;
            }

            public T Adopt<T>(T c) where T : Component { _spawned.Add(c.gameObject); return c; }

            /// <summary>A small solid box the host puts in the world.</summary>
            public GameObject Block(Vector3 at, string layer)
            {
                GameObject go = Spawn(null, at);
                go.layer = LayerMask.NameToLayer(layer);
                // A 0.2 m box collider, on the layer the test asks for.
                go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
                return go;
            }

            public void Give(string prefab, int n) => Player.GetInventory().AddItem(prefab, n, 1, 0, 0, "");
            public int Count(string token) => Player.GetInventory().CountItems(token);

            /// <summary>The tool in hand with a piece selected (null: nothing in hand).</summary>
            public void Hold(string tool, string piece)
            {
                // Unequips the current right-hand item first, so a new tool or an empty hand
                // always takes its place.
                if (Player.GetRightItem() != null) Player.UnequipItem(Player.GetRightItem());
                if (tool != null) World.Hold(tool, piece);
            }

            public void Aim(Vector3 target) => World.Aim(target);

            /// <summary>Aims and presses the place button: the centre message shown, if any.</summary>
            public string Place(Vector3 aim)
            {
                // Only messages shown after this point count. The result is the last new centre
                // message, or null if none appeared.
                int shown = MessageHud.instance.Shown.Count;
                Aim(aim);
                World.Press("Attack");
                return MessageHud.instance.Shown.Skip(shown).Where(m => m.type == MessageHud.MessageType.Center).Select(m => m.text).LastOrDefault();
            }

            public void Plant(int slot, string piece)
            {
                Hold("Cultivator", piece);
                Assert.Null(Place(Ground(slot)));
            }

            /// <summary>A planting refused: the reason, with nothing planted or paid.</summary>
            public string Refused(Vector3 aim)
            {
                int before = Count(GrapeVariety.Light.CuttingToken);
                string reason = Place(aim);
                // A refused planting must not spend a cutting.
                Assert.Equal(before, Count(GrapeVariety.Light.CuttingToken));
                return reason;
            }

            public string LastMessage(MessageHud.MessageType type = MessageHud.MessageType.Center) =>
                MessageHud.instance.Shown.Last(m => m.type == type).text;

            /// <summary>
            /// Matches drops by prefab name, within 4 m of the trellis.
            /// </summary>
            private IEnumerable<ItemDrop> Drops(string prefab) =>
                Object.FindObjectsOfType<ItemDrop>().Where(d => Utils.GetPrefabName(d.gameObject) == prefab && Vector3.Distance(d.transform.position, At) < 4f);

            public int Dropped(string prefab) => Drops(prefab).Sum(d => d.m_itemData.m_stack);

            public void Dispose()
            {
                Hold(null, null);
                Player.GetInventory().RemoveAll();
                // Resets the hooks to uncultivated meadows for whatever runs next.
                Heightmap.CultivatedAt = _ => false;
                Heightmap.BiomeAt = _ => Heightmap.Biome.Meadows;
                foreach (GameObject go in _spawned) ZNetScene.instance.Destroy(go);
                // Drops within 4 m are cleared, so the counts in the next test on this plot are
                // not inflated.
                foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>().Where(d => Vector3.Distance(d.transform.position, At) < 4f))
                    ZNetScene.instance.Destroy(d.gameObject);
                Player.transform.position = new Vector3(0f, 32f, 0f);
                Host.Step();
            }
        }
    }
}
