/*
 * Adds wild vines around a location while the game places a zone's locations. Begin starts
 * collecting every network view that wakes during placement. End hands the collected objects to
 * Process once the location reports placed. There a zone-seeded roll decides whether to add vines
 * and how many, SitePlanner picks the spots, and each spot is spawned with its style and given its
 * own clear area. The collecting flag and list are shared static state, so Begin must come before
 * End, and Abort resets them when placement throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.WildVines
{
    internal static class SitePlacement
    {
        /// <summary>
        /// Set only between Begin and End or Abort; while it is set, every ZNetView that wakes is
        /// added to Collected.
        /// </summary>
        private static bool _collecting;
        private const float VineClearRadius = 2f;

        /// <summary>
        /// Cleared at each Begin, End and Abort, so one location's objects never carry over into
        /// the next.
        /// </summary>
        private static readonly List<ZNetView> Collected = new();
        /// <summary>
        /// Every site that reaches Process adds one record here, including sites that fail the roll
        /// or are skipped.
        /// </summary>
        internal static readonly SiteStats Stats = new();
        /// <summary>
        /// Resolved by reflection; if the nested type is not found this is null and AddClearArea
        /// adds nothing.
        /// </summary>
        private static readonly Type ClearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
        private static readonly MethodInfo FindObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects");
        /// <summary>
        /// Filled lazily on the first HasVinesNear call with the stable hashes of every variety's
        /// wild vine prefab.
        /// </summary>
        private static HashSet<int> _vineHashes;

        internal static void OnNetViewAwake(ZNetView view)
        {
            if (_collecting && view != null) Collected.Add(view);
        }

        internal static bool Begin(ZoneSystem zs, Vector2s zone)
        {
            if (!zs.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance li)) return false;
            // Returning false makes the postfix skip End, so only a not-yet-placed instance with a
            // vine rule turns collection on.
            if (li.m_placed || VineSites.ForLocation(li.m_location?.m_prefabName) == null) return false;
            Collected.Clear();
            _collecting = true;
            return true;
        }

        internal static void End(ZoneSystem zs, Vector2s zone, ZoneSystem.SpawnMode mode,
            List<GameObject> spawnedObjects, IList clearAreas)
        {
            _collecting = false;
            // Views destroyed during placement compare equal to null in Unity and are dropped
            // before their GameObjects are taken.
            var objects = Collected.Where(v => v != null).Select(v => v.gameObject).ToList();
            Collected.Clear();

            // Vines are added only if the instance now reports placed.
            if (!zs.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance li) || !li.m_placed) return;
            var rule = VineSites.ForLocation(li.m_location.m_prefabName);
            if (rule == null) return;

            // Because the state is restored in finally, anything in Process that draws from
            // UnityEngine.Random leaves the global sequence unchanged for the rest of placement,
            // even after an exception.
            var savedState = UnityEngine.Random.state;
            try
            {
                Process(rule, li, zone, mode, spawnedObjects, objects, clearAreas);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so a failing vine pass does not break
                // the game's location placement.
                WinemakingPlugin.Log.LogError($"wild vines at {li.m_location.m_prefabName} zone {zone}: {e}");
            }
            finally
            {
                UnityEngine.Random.state = savedState;
            }
        }

        internal static void Abort()
        {
            _collecting = false;
            Collected.Clear();
        }

        /// <summary>
        /// Example: zone (1, 2) adds 7919 + 12542 = 20461 to the world seed and the constant. The
        /// same world and zone always give the same seed, and int overflow wraps because the
        /// arithmetic is unchecked.
        /// </summary>
        internal static int Seed(Vector2s zone) =>
            WorldGenerator.instance.GetSeed() + zone.x * 7919 + zone.y * 6271 + 1464421957;

        private static void Process(SiteRule rule, ZoneSystem.LocationInstance li, Vector2s zone,
            ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects, List<GameObject> objects,
            IList clearAreas)
        {
            string loc = li.m_location.m_prefabName;
            var rec = new SiteRecord { Location = loc, Zone = zone, Rule = rule.Key, Mode = mode };
            Stats.Add(rec);
            // The roll, the count and the planner all draw from this one generator in a fixed
            // order, so the outcome repeats for the same world and zone.
            var rng = new System.Random(Seed(zone));
            double roll = rng.NextDouble();
            rec.Roll = (float)roll;

            // Example: with Chance 0.3, a roll of 0.25 goes on, while 0.3 or more stops here after
            // the record is kept.
            if (roll >= rule.Chance.Value) return;
            // Next excludes its upper bound, hence Max + 1, so Max itself can be requested.
            rec.Requested = rng.Next(rule.Min, rule.Max + 1);

            // The first collected object that carries a LocationProxy gives the centre; without
            // one, the instance's stored position is used.
            GameObject proxy = objects.FirstOrDefault(o => o.GetComponent<LocationProxy>() != null);
            Vector3 center = proxy != null ? proxy.transform.position : li.m_position;
            rec.Position = center;
            // The check radius is the exterior radius plus 2, for example 20 + 2 = 22 measured in
            // XZ.
            if (HasVinesNear(zone, center, li.m_location.m_exteriorRadius + 2f))
            {
                rec.Skipped = "vines already present";
                WinemakingPlugin.Log.LogWarning($"wild vines: {loc} in zone {zone} already has vines nearby, skipped");
                return;
            }

            // Heightmaps are generated and transforms are synced to the physics engine first, so
            // physics queries made during planning see the current terrain and objects.
            Heightmap.ForceGenerateAll();
            Physics.SyncTransforms();
            var ctx = new SiteContext {
                LocationName = loc, Zone = zone,
                Center = center,
                Radius = li.m_location.m_exteriorRadius, ClearArea = li.m_location.m_clearArea,
                Objects = objects
            };
            PlanResult plan = SitePlanner.Plan(rule, ctx, rec.Requested, rng);
            rec.Candidates = plan.Candidates; rec.Valid = plan.Valid; rec.Rejects = plan.Rejects;

            GameObject prefab = ZNetScene.instance.GetPrefab(rule.Variety.WildVinePrefab);
            foreach (VinePlacement pl in plan.Placements)
            {
                Spawn(prefab, pl, mode, spawnedObjects);
                AddClearArea(clearAreas, pl.Position);
                rec.Placed.Add(pl);
            }

            string summary = string.Join(", ", plan.Placements.GroupBy(p => p.Style)
                .Select(g => $"{g.Key.ToString().ToLowerInvariant()} {g.Count()}"));
            WinemakingPlugin.Log.LogInfo(
                $"wild vines: {loc} zone {zone} ({mode}): {plan.Placements.Count}/{rec.Requested} " +
                $"{rule.Variety.Id} vines ({summary}); {plan.Valid} of {plan.Candidates} spots fit");
            // Reject reasons are logged most frequent first, and only when fewer vines were placed
            // than requested.
            if (plan.Placements.Count < rec.Requested)
                WinemakingPlugin.Log.LogDebug(
                    $"wild vines: {loc} zone {zone} rejected spots: " +
                    string.Join(", ", plan.Rejects.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")));
        }

        /// <summary>
        /// In ghost mode the instantiation sits between StartGhostInit and FinishGhostInit, with
        /// the finish in finally so it runs even if instantiation throws. Only ghost-mode objects
        /// go into spawnedObjects, and that list may be null.
        /// </summary>
        private static void Spawn(GameObject prefab, VinePlacement p, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            bool ghost = mode == ZoneSystem.SpawnMode.Ghost;
            if (ghost) ZNetView.StartGhostInit();
            try
            {
                var go = UnityEngine.Object.Instantiate(prefab, p.Position, p.Rotation);
                // The style is stored on the ZDO as an int and also applied to the component at
                // once.
                go.GetComponent<ZNetView>().GetZDO().Set(WildVine.StyleKey, (int)p.Style);
                go.GetComponent<WildVine>().ApplyStyle(p.Style);
                if (ghost) spawnedObjects?.Add(go);
            }
            finally
            {
                if (ghost) ZNetView.FinishGhostInit();
            }
        }

        /// <summary>
        /// Each vine takes its own 2 m area clear.
        /// </summary>
        private static void AddClearArea(IList clearAreas, Vector3 position)
        {
            // Skipped when the list is null or the nested type could not be resolved.
            if (clearAreas != null && ClearAreaType != null)
                clearAreas.Add(Activator.CreateInstance(ClearAreaType, position, VineClearRadius));
        }

        /// <summary>
        /// Whether any wild vine object of a known variety stands within range, checked over the zone's objects.
        /// </summary>
        private static bool HasVinesNear(Vector2s zone, Vector3 center, float radius)
        {
            if (_vineHashes == null)
                _vineHashes = new HashSet<int>(GrapeVariety.All.Select(v => v.WildVinePrefab.GetStableHashCode()));
            var found = new List<ZDO>();
            // Passes an empty sector set along with the zone, and the matching ZDOs are collected
            // into found.
            FindObjects.Invoke(ZDOMan.instance, new object[] { zone, found, new HashSet<ZoneSystem.SectorIndex>() });
            // A ZDO matches when its prefab hash is a known vine and its horizontal distance is
            // strictly below the radius.
            return found.Any(z => _vineHashes.Contains(z.GetPrefab())
                && Utils.DistanceXZ(z.GetPosition(), center) < radius);
        }
    }
}
