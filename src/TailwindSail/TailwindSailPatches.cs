using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Winemaking.Features.Fermentation;
using Winemaking.Features.JokeWines;

namespace Winemaking.Features.TailwindSail
{
    /// Applies Tailwind to a ship's sail force on each physics step: the strongest drinker's boost
    /// plus every drinker's gusts, capped and eased, as a force multiplier; and, against the wind,
    /// the own wind along the course.
    [HarmonyPatch]
    internal static class TailwindSailPatches
    {
        private static readonly AccessTools.FieldRef<Ship, List<Player>> Players =
            AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");

        /// The ship's players aboard: its own list, not a copy.
        public static List<Player> PlayersRef(Ship ship) => Players(ship);

        /// Per ship: the eased boost, and per drinker the first puff whose gust may still blow.
        private sealed class State
        {
            public float Boost;
            public readonly Dictionary<ZDOID, Drinker> Drinkers = new Dictionary<ZDOID, Drinker>();
        }

        private sealed class Drinker
        {
            public int Seed;
            public long StartMs;
            public int Stars;
            public int First;
        }

        private static readonly ConditionalWeakTable<Ship, State> States = new ConditionalWeakTable<Ship, State>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void SailForce(Ship __instance, float sailSize, float dt, ref Vector3 __result)
        {
            TailwindParams p = TailwindSailConfig.Params;
            State state = States.GetOrCreateValue(__instance);
            if (!p.Enabled || ZNet.instance == null || ZDOMan.instance == null)
            {
                state.Boost = 0f;
                return;
            }
            double now = ZNet.instance.GetTimeSeconds();
            long nowMs = (long)(now * 1000.0);
            bool aboard = false;
            float boost = 0f, gusts = 0f, oars = 0f;
            // Drinkers are gathered as TailwindSailCloth.ScanDrinkers does.
            foreach (Player player in PlayersRef(__instance))
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }
                ZDOID id = player.GetZDOID();
                ZDO zdo = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                if (zdo == null || zdo.GetInt(JokeFxState.KeyFx, 0) != (int)JokeEffect.Fart)
                {
                    continue;
                }
                long endMs = zdo.GetLong(JokeFxState.KeyEnd, 0);
                if (nowMs >= endMs)
                {
                    continue;
                }
                int stars = JokeFxState.Stars(zdo);
                aboard = true;
                boost = Mathf.Max(boost, TailwindSailMath.Boost(p, stars));
                oars = Mathf.Max(oars, TailwindSailMath.OarsMultiple(p, stars));
                gusts += Gusts(state, id, zdo, stars, now, endMs / 1000.0, p);
            }
            state.Boost = TailwindSailMath.Approach(state.Boost, TailwindSailMath.Total(p, boost, gusts), dt);
            if (aboard)
            {
                float own = TailwindSailMath.OwnWindForce(oars, TailwindSailMath.OarsForcePerStep(__instance.m_backwardForce, dt), sailSize);
                __result = TailwindSailMath.LiftToCourse(__result, __instance.transform.forward, own, out _);
            }
            __result *= TailwindSailMath.ForceMultiplier(state.Boost);
        }

        /// The sum of one drinker's gusts now, each puff on the shared schedule blowing for
        /// GustSeconds from its time; puffs after the wine's end make none.
        private static float Gusts(State state, ZDOID id, ZDO zdo, int stars, double now, double end, TailwindParams p)
        {
            if (p.GustSeconds <= 0f)
            {
                return 0f;
            }
            int seed = zdo.GetInt(JokeFxState.KeySeed, 0);
            long startMs = zdo.GetLong(JokeFxState.KeyStart, 0);
            // A changed seed, start or star level is a new drink (or a shifted one): its schedule
            // starts over.
            if (!state.Drinkers.TryGetValue(id, out Drinker d) || d.Seed != seed || d.StartMs != startMs || d.Stars != stars)
            {
                state.Drinkers[id] = d = new Drinker { Seed = seed, StartMs = startMs, Stars = stars };
            }
            double start = startMs / 1000.0;
            while (JokeSchedule.FartTime(seed, start, d.First, stars) + p.GustSeconds <= now)
            {
                d.First++;
            }
            float sum = 0f;
            for (int i = d.First; ; i++)
            {
                double at = JokeSchedule.FartTime(seed, start, i, stars);
                if (at > now || at >= end)
                {
                    return sum;
                }
                bool special = JokeSchedule.FartChoose(seed, i, stars, WineAudio.Names(JokeSchedule.FartPrefix)).Special;
                sum += TailwindSailMath.Gust(p, special) * TailwindSailMath.GustShape(now - at, p.GustSeconds);
            }
        }
    }
}
