/*
 * Registers the joke wines feature. It binds the client ReducedParticles setting and applies the
 * Harmony patches that give every Player a JokeWineFx component. It also hooks skald song
 * scheduling into JokeFxState's owner tick.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Winemaking.Core;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.JokeWines
{
    internal sealed class JokeWinesFeature : Feature
    {
        public override int Order => 70;

        public override void BindConfig(ConfigFile config)
        {
            JokeWinesConfig.Bind(config);
        }

        public override void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(JokeWinesPatches));
            // Assigned after patching, so JokeFxState's owner tick runs SkaldSong.OwnerTick, which
            // declares and stops skald phrases.
            JokeFxState.OwnerTickHook = SkaldSong.OwnerTick;
        }
    }

    [HarmonyPatch]
    internal static class JokeWinesPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Awake")]
        private static void PlayerAwake(Player __instance)
        {
            // Adds the effect component only if the player object does not have one yet.
            if (__instance.GetComponent<JokeWineFx>() == null)
            {
                __instance.gameObject.AddComponent<JokeWineFx>();
            }
        }
    }

    /// <summary>
    /// Client-side comfort knobs, kept in the <c>WineClient</c> section.
    /// </summary>
    internal static class JokeWinesConfig
    {
        private const string ClientSection = "WineClient";

        /// <summary>
        /// Halves every joke-wine particle burst on this client: the Firefly
        /// sparks and the Tailwind puffs. Purely visual: the effect and all
        /// gameplay are untouched.
        /// </summary>
        public static ConfigEntry<bool> ReducedParticles;

        public static void Bind(ConfigFile config)
        {
            // Defaults to off; the description is given in English and Russian.
            ReducedParticles = config.BindConfig(ClientSection, "ReducedParticles", false,
                Texts.Cfg(
                    "Fewer joke wine particles for this player (Firefly wine sparks, Tailwind puffs): half as many. Changes only what this player sees; other players and the effect itself are not affected.",
                    "Меньше частиц шуточных вин у этого игрока (искры «Вина светлячка», клубки «Попутного ветра») — вдвое. Меняет только то, что видит этот игрок; другие игроки и сам эффект не затрагиваются."), false);
        }

        /// <summary>
        /// False until Bind has run, so any code that reads it earlier sees full particle counts.
        /// </summary>
        public static bool Reduced =>
            ReducedParticles != null && ReducedParticles.Value;
    }
}
