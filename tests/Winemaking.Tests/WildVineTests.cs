/*
 * Runs xUnit checks on wild grape vines against a booted world: their cloned prefabs, their
 * placement when a zone holding a farm or tower is generated, and their picking and regrowth. Zone
 * tests generate through Host.GenerateZone, read the one SiteRecord that SitePlacement.Stats
 * gained, and inspect live instances or bare ZDOs in that zone. Each test uses its own zone or
 * spawn spot and undoes its work in a finally block, so leftovers never reach another test's
 * queries. Config.Set overrides a setting only inside its using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.WildVines;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class WildVineTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so the world is booted before each test.
        /// </summary>
        public WildVineTests() => World.Boot();

        // ---- helpers ----

        /// <summary>Generates a zone holding a location; the site record it left (null if none).</summary>
        private static SiteRecord Generate(Vector2s zone, string location, out List<ZoneSystem.ClearArea> clearAreas,
            ZoneSystem.SpawnMode mode = ZoneSystem.SpawnMode.Full)
        {
            // Counting the records first lets the helper return only the record this call added;
            // SingleOrDefault gives null when none was added and throws if more than one was.
            int before = SitePlacement.Stats.Records.Count;
            clearAreas = Host.GenerateZone(zone, location, mode);
            return SitePlacement.Stats.Records.Skip(before).SingleOrDefault();
        }

        /// <summary>
        /// A point is in the zone when ZoneSystem.GetZone maps it to the same coordinates, widened
        /// from Vector2s to Vector2i.
        /// </summary>
        private static bool InZone(Vector3 p, Vector2s zone) => ZoneSystem.GetZone(p) == new Vector2i(zone.x, zone.y);

        /// <summary>
        /// ZDOs carry only a prefab hash, so the name is hashed with GetStableHashCode to match.
        /// </summary>
        private static List<ZDO> ZdosIn(Vector2s zone, string prefab) =>
            ZDOMan.instance.All.Where(z => z.GetPrefab() == prefab.GetStableHashCode() && InZone(z.GetPosition(), zone)).ToList();

        private static List<GameObject> InstancesIn(Vector2s zone, string prefab) =>
            ZNetScene.instance.Instances.Where(v => v.GetPrefabName() == prefab && InZone(v.transform.position, zone))
                .Select(v => v.gameObject).ToList();

        /// <summary>Removes what generating the zone made: objects, ZDOs, ground, the location instance.</summary>
        private static void Clear(Vector2s zone)
        {
            // Each query is copied with ToList before destroying, so the loop never enumerates a
            // collection it is changing. Live objects go first, then any ZDOs left, then terrain.
            foreach (ZNetView v in ZNetScene.instance.Instances.Where(v => InZone(v.transform.position, zone)).ToList())
                ZNetScene.instance.Destroy(v.gameObject);
            foreach (ZDO z in ZDOMan.instance.All.Where(z => InZone(z.GetPosition(), zone)).ToList())
                ZDOMan.instance.DestroyZDO(z);
            foreach (Heightmap h in Object.FindObjectsOfType<Heightmap>().Where(h => InZone(h.transform.position, zone)))
                Object.Destroy(h.gameObject);
            // Dropping the location instance lets the same zone be generated again from scratch,
            // as the seeding test does.
            ZoneSystem.instance.m_locationInstances.Remove(zone);
        }

        private static Pickable SpawnVine(GrapeVariety v, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(v.WildVinePrefab), at, Quaternion.identity).GetComponent<Pickable>();

        /// <summary>The items dropped at a spot, by prefab, summed; they are removed.</summary>
        private static Dictionary<string, int> TakeDrops(Vector3 at)
        {
            // Only item drops within 0.5 m horizontally of the spot count, so drops from vines
            // spawned 10 m apart in other tests are not mixed in.
            var drops = ZNetScene.instance.Instances.Select(v => v.GetComponent<ItemDrop>())
                .Where(d => d != null && Utils.DistanceXZ(d.transform.position, at) < 0.5f).ToList();
            // Stacks are summed per prefab name; for example, two drops of 1 and 2 grapes give 3
            // under the grape prefab.
            var sum = drops.GroupBy(d => d.GetNetView().GetPrefabName()).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
            // Destroying the counted drops makes a later call see only new drops, which the second
            // pick check depends on.
            foreach (ItemDrop d in drops) ZNetScene.instance.Destroy(d.gameObject);
            return sum;
        }

        /// <summary>
        /// Gives the names of the active direct children joined by commas; "Trellis" means that
        /// child alone is active.
        /// </summary>
        private static string Active(Transform root) =>
            string.Join(",", root.Cast<Transform>().Where(c => c.gameObject.activeSelf).Select(c => c.name));

        // ---- jobs ----

        [Fact]
        public void EachVarietyHasAWildVinePrefabClonedFromTheRaspberryBush()
        {
            foreach (GrapeVariety v in GrapeVariety.All)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(v.WildVinePrefab);
                // The checks below hold for every variety: the copied bush's own model, view
                // blocker and destruction drops are gone, leaving only the style and bunch
                // children.
                Assert.Null(prefab.transform.Find("model"));
                Assert.Null(prefab.transform.Find("viewblock"));
                Assert.Null(prefab.GetComponent<DropOnDestroyed>());
                Assert.Null(prefab.GetComponent<Destructible>());
                Assert.Equal("Trellis", Active(prefab.transform.Find("styles")));
                Assert.Equal(3, prefab.transform.Find("bunches").childCount);

                var pickable = prefab.GetComponent<Pickable>();
                Assert.Same(ObjectDB.instance.GetItemPrefab(v.GrapePrefab), pickable.m_itemPrefab);
                Assert.Equal(v.HarvestMin, pickable.m_amount);
                // Baked before the day cycle exists (an 1800 s day); each vine takes the day's length when it wakes.
                Assert.Equal(v.RegrowDays * 1800f / 60f, pickable.m_respawnTimeMinutes, 3);
                // The bunches child is what disappears once the vine is picked.
                Assert.Same(prefab.transform.Find("bunches").gameObject, pickable.m_hideWhenPicked);
                Assert.Equal(0.9f, pickable.m_spawnOffset);
                Assert.Equal(v.Id, prefab.GetComponent<WildVine>().VarietyId);
            }

            // The spawn spot is arbitrary, away from the zones generated elsewhere; the hover text
            // begins with the vine's name and a newline.
            Pickable vine = SpawnVine(GrapeVariety.Light, new Vector3(300f, 32f, 300f));
            Assert.StartsWith("Wild pale vine\n", vine.GetHoverText());
            ZNetScene.instance.Destroy(vine.gameObject);
        }

        [Fact]
        public void GeneratingAZoneWithAFarmGrowsLightVinesBesideItsFences()
        {
            // The farm tests each use a distinct zone so their generated objects cannot meet.
            var zone = new Vector2s(5, 5);
            try
            {
                SiteRecord rec = Generate(zone, "WoodFarm1", out var clearAreas);
                Assert.Equal(("WoodFarm1", "MeadowsFarm"), (rec.Location, rec.Rule));
                // With default settings the farm rule asks for two or three vines and places every
                // one of them.
                Assert.InRange(rec.Requested, 2, 3);
                Assert.Equal(rec.Requested, rec.Placed.Count);

                List<GameObject> vines = InstancesIn(zone, GrapeVariety.Light.WildVinePrefab);
                List<GameObject> fences = InstancesIn(zone, "wood_fence");
                Assert.Equal(rec.Placed.Count, vines.Count);
                foreach (GameObject vine in vines)
                {
                    // The style lives in the ZDO as an int, and the child whose name matches that
                    // enum value must be the only one active.
                    var style = (VineStyle)vine.GetComponent<ZNetView>().GetZDO().GetInt("winemaking_vine_style");
                    Assert.Equal(style.ToString(), Active(vine.transform.Find("styles")));
                    // Clear ground round each vine, besides the farm's own.
                    Assert.Contains(clearAreas, a => a.m_radius == 2f && a.m_center == vine.transform.position);
                }
                // The best spots are on the fences' outer faces.
                Assert.Contains(vines, vine => vine.GetComponent<WildVine>().Style == VineStyle.Fence
                    && fences.Min(f => Utils.DistanceXZ(f.transform.position, vine.transform.position)) < 0.5f);
                // The farm's own clear area has a 12 m radius, distinct from the 2 m areas cleared
                // for the vines.
                Assert.Contains(clearAreas, a => a.m_radius == 12f);
            }
            finally { Clear(zone); }
        }

        [Fact]
        public void AGhostZoneKeepsItsVinesAsZdosWithTheirStyle()
        {
            var zone = new Vector2s(6, 5);
            try
            {
                // In ghost mode the zone makes ZDOs but no live objects, so the vines can only be
                // found as ZDOs.
                SiteRecord rec = Generate(zone, "WoodFarm1", out _, ZoneSystem.SpawnMode.Ghost);
                Assert.Equal(ZoneSystem.SpawnMode.Ghost, rec.Mode);
                Assert.Empty(InstancesIn(zone, GrapeVariety.Light.WildVinePrefab));
                List<ZDO> vines = ZdosIn(zone, GrapeVariety.Light.WildVinePrefab);
                Assert.Equal(rec.Placed.Count, vines.Count);
                // Both style lists are sorted before comparing, since the placement order and the
                // ZDO order may differ.
                Assert.Equal(rec.Placed.Select(p => (int)p.Style).OrderBy(s => s), vines.Select(z => z.GetInt("winemaking_vine_style")).OrderBy(s => s));

                // When the zone comes near, the vine shows the stored style.
                GameObject loaded = ZNetScene.instance.CreateObject(vines[0]);
                // The loaded object's style must come from its stored int, not from a fresh
                // choice.
                Assert.Equal((VineStyle)vines[0].GetInt("winemaking_vine_style"), loaded.GetComponent<WildVine>().Style);
            }
            finally { Clear(zone); }
        }

        [Fact]
        public void PickingAWildVineDropsItsGrapesAndMaybeACutting()
        {
            // Each picking test spawns at its own x position, 10 m from the others, so TakeDrops
            // never collects another test's items.
            var at = new Vector3(310f, 32f, 300f);
            Pickable vine = SpawnVine(GrapeVariety.Light, at);
            try
            {
                // The player faces the vine: the crosshair shows it, and Use picks it.
                World.Player.transform.position = at + new Vector3(0f, 0f, -2.5f);
                // The aim point is 1.3 m above the vine's base, where the crosshair finds it, and
                // the step lets the HUD refresh its hover name.
                World.Aim(at + Vector3.up * 1.3f);
                Host.Step();
                Assert.StartsWith("Wild pale vine", Hud.instance.m_hoverName.text);
                // A cutting chance of 1 makes the cutting certain, and the setting is restored as
                // soon as Use has been pressed.
                using (Config.Set("Grape.light", "CuttingChance", 1f))
                    World.Press("Use");
                Dictionary<string, int> got = TakeDrops(at);
                Assert.InRange(got[GrapeVariety.Light.GrapePrefab], 2, 3);
                Assert.Equal(1, got[GrapeVariety.Light.CuttingPrefab]);

                ZDO zdo = vine.GetComponent<ZNetView>().GetZDO();
                Assert.True(zdo.GetBool(ZDOVars.s_picked));
                // The picked time is the network time in ticks at the moment of picking.
                Assert.Equal(ZNet.instance.GetTime().Ticks, zdo.GetLong(ZDOVars.s_pickedTime));
                Assert.False(vine.transform.Find("bunches").gameObject.activeSelf);
                // With RegrowDays at 2 and a 1200 s day, the respawn time becomes 2 × 1200 / 60 =
                // 40 minutes, replacing the baked 1800 s figure, so the vine took the live day
                // length on waking.
                Assert.Equal(2f * 1200f / 60f, vine.m_respawnTimeMinutes, 3);

                // Picked once: nothing more until it regrows.
                World.Press("Use");
                Assert.Empty(TakeDrops(at));
            }
            finally
            {
                ZNetScene.instance.Destroy(vine.gameObject);
                // The player goes back to the origin so later tests start from the same place.
                World.Player.transform.position = new Vector3(0f, 32f, 0f);
            }
        }

        [Fact]
        public void APickedVineSaysWhenItRipensAndRegrowsAfterItsDays()
        {
            var at = new Vector3(320f, 32f, 300f);
            Pickable vine = SpawnVine(GrapeVariety.Light, at);
            ZDO zdo = vine.GetComponent<ZNetView>().GetZDO();
            try
            {
                // Calling Interact directly picks without any aiming; the full regrow time shows
                // as "2 d 0 h".
                vine.Interact(World.Player, false, false);
                TakeDrops(at);
                Assert.Equal("Wild pale vine\n<color=#aaaaaa>Picked. Grapes will ripen in about 2 d 0 h</color>", vine.GetHoverText());

                // The vine leaves and comes back into range: still picked, by the time in its ZDO.
                Object.Destroy(vine.gameObject);
                // The new object is built from the same ZDO, so any picked state it has can only
                // come from the stored flag and time.
                vine = ZNetScene.instance.CreateObject(zdo).GetComponent<Pickable>();
                // Working through the hover text: 2400 s are needed, 61 s pass here and 1200 s
                // below, leaving 1139 s, or about 0.95 of a day, about 23 h.
                Host.Step(61, 1f);
                Assert.True(vine.GetPicked());
                Host.AdvanceWorldTime(1200);
                Assert.EndsWith("ripen in about 23 h</color>", vine.GetHoverText());

                // Another 1200 s and 61 s bring the total to 2522 s, past the 2400 s needed, so
                // the next update clears the picked flag and shows the bunches again.
                Host.AdvanceWorldTime(1200);
                Host.Step(61, 1f);
                Assert.False(vine.GetPicked());
                Assert.False(zdo.GetBool(ZDOVars.s_picked));
                Assert.True(vine.transform.Find("bunches").gameObject.activeSelf);
                Assert.DoesNotContain("Picked", vine.GetHoverText());
            }
            finally { ZNetScene.instance.Destroy(vine.gameObject); }
        }
        // ---- placement rules ----

        [Fact]
        public void AtARuinedTowerDarkVinesGrowOutsideAgainstTheWalls()
        {
            var zone = new Vector2s(5, 6);
            try
            {
                // A chance of 1 makes the tower rule fire every time, so the test does not depend
                // on the roll.
                using (Config.Set("Sites.BlackForestTower", "Chance", 1f))
                {
                    SiteRecord rec = Generate(zone, "StoneTowerRuins03", out _);
                    Assert.Equal("BlackForestTower", rec.Rule);
                    Assert.NotEmpty(rec.Placed);
                    Assert.All(rec.Placed, p => Assert.Equal(VineStyle.Wall, p.Style));
                    // The walls' outer faces are 2.5 m from the middle; the vines stand 0.3 m off them.
                    Assert.All(InstancesIn(zone, GrapeVariety.Dark.WildVinePrefab),
                        v => Assert.InRange(Utils.DistanceXZ(v.transform.position, rec.Position), 2.7f, 3.3f));
                }
            }
            finally { Clear(zone); }
        }

        [Fact]
        public void TheRollIsSeededByWorldAndZoneAndGatedByTheChance()
        {
            // Two neighbouring zones are used: one generated twice, one kept apart for the
            // zero-chance run.
            Vector2s a = new(7, 5), b = new(8, 5);
            try
            {
                SiteRecord first = Generate(a, "WoodFarm1", out _);
                // Clearing first is needed, or the earlier vines would make the second run skip as
                // "vines already present".
                Clear(a);
                SiteRecord again = Generate(a, "WoodFarm1", out _);
                Assert.Equal(first.Roll, again.Roll);
                Assert.Equal(first.Placed.Select(p => p.Position), again.Placed.Select(p => p.Position));
                Clear(a);

                using (Config.Set("Sites.MeadowsFarm", "Chance", 0f))
                {
                    SiteRecord other = Generate(b, "WoodFarm1", out _);
                    // The roll is still recorded when the chance is 0; it differs between zones,
                    // yet no vines are requested.
                    Assert.NotEqual(first.Roll, other.Roll);
                    Assert.Equal(0, other.Requested);
                    Assert.Empty(ZdosIn(b, GrapeVariety.Light.WildVinePrefab));
                }
            }
            finally { Clear(a); Clear(b); }
        }

        [Fact]
        public void AZoneWithAVineAlreadyNearGetsNoMore()
        {
            var zone = new Vector2s(9, 5);
            try
            {
                // A vine placed 4 m along x from the zone's position makes the farm rule skip, so
                // the zone ends with only that one vine.
                SpawnVine(GrapeVariety.Light, ZoneSystem.GetZonePos(zone) + new Vector3(4f, 32f, 0f));
                SiteRecord rec = Generate(zone, "WoodFarm1", out _);
                Assert.Equal("vines already present", rec.Skipped);
                Assert.Single(InstancesIn(zone, GrapeVariety.Light.WildVinePrefab));
            }
            finally { Clear(zone); }
        }

        [Fact]
        public void VinesMinAndMaxBoundTheCountAndPicksKeepTheirSeparation()
        {
            Vector2s a = new(10, 5), b = new(11, 5);
            try
            {
                // Setting min and max both to 1 pins the count to exactly one.
                using (Config.Set("Sites.MeadowsFarm", "VinesMin", 1))
                using (Config.Set("Sites.MeadowsFarm", "VinesMax", 1))
                    Assert.Single(Generate(a, "WoodFarm1", out _).Placed);

                // Set the wrong way round, they still bound the count.
                using (Config.Set("Sites.MeadowsFarm", "VinesMin", 6))
                using (Config.Set("Sites.MeadowsFarm", "VinesMax", 5))
                {
                    // With the bounds swapped, the count still falls between 5 and 6.
                    SiteRecord rec = Generate(b, "WoodFarm1", out _);
                    Assert.InRange(rec.Requested, 5, 6);
                    Assert.Equal(rec.Requested, rec.Placed.Count);
                    foreach (VinePlacement p in rec.Placed)
                        Assert.All(rec.Placed.Where(q => q != p), q => Assert.True(Utils.DistanceXZ(p.Position, q.Position) >= 6f));
                }
            }
            finally { Clear(a); Clear(b); }
        }

        [Fact]
        public void AChangedLocationListIsUsedForZonesGeneratedAfter()
        {
            var zone = new Vector2s(12, 5);
            try
            {
                // Once the rule lists only WoodVillage1, WoodFarm1 matches no rule, so generation
                // leaves no record and no vines.
                using (Config.Set("Sites.MeadowsFarm", "Locations", "WoodVillage1"))
                    Assert.Null(Generate(zone, "WoodFarm1", out _));
                Assert.Empty(ZdosIn(zone, GrapeVariety.Light.WildVinePrefab));
            }
            finally { Clear(zone); }
        }

        // ---- picking rules ----

        [Fact]
        public void TheHarvestFollowsTheConfigAtEachPick()
        {
            var at = new Vector3(330f, 32f, 300f);
            // The settings are changed after the vine spawns, so the results show that the config
            // is read at pick time.
            Pickable vine = SpawnVine(GrapeVariety.Sun, at);
            try
            {
                // Harvest bounds are swapped here too and still give 5 to 6 grapes. A cutting
                // chance of 0 means no cutting, and RegrowDays 1 gives 1200 / 60 = 20 minutes.
                using (Config.Set("Grape.sun", "HarvestMin", 6))
                using (Config.Set("Grape.sun", "HarvestMax", 5))
                using (Config.Set("Grape.sun", "CuttingChance", 0f))
                using (Config.Set("Grape.sun", "RegrowDays", 1f))
                {
                    vine.Interact(World.Player, false, false);
                    Dictionary<string, int> got = TakeDrops(at);
                    Assert.InRange(got[GrapeVariety.Sun.GrapePrefab], 5, 6);
                    Assert.False(got.ContainsKey(GrapeVariety.Sun.CuttingPrefab));
                    Assert.Equal(1200f / 60f, vine.m_respawnTimeMinutes, 3);
                }
            }
            finally { ZNetScene.instance.Destroy(vine.gameObject); }
        }
    }
}
