/*
 * Registers Tailwind as a feature. It binds the configuration, applies the Harmony patches for
 * ship speed and sail cloth, and adds English and Russian texts for the tooltip lines and the
 * plain effect line.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Winemaking.Core;

namespace Winemaking.Features.TailwindSail
{
    /// With a Tailwind drinker aboard, a ship under sail is faster. This feature has its own ini
    /// section and switch.
    internal sealed class TailwindSailFeature : Feature
    {
        public override int Order => 75;

        public override void BindConfig(ConfigFile config)
        {
            TailwindSailConfig.Bind(config);
        }

        public override void Patch(Harmony harmony)
        {
            // The cloth patch class is what attaches TailwindSailCloth to each ship.
            harmony.PatchAll(typeof(TailwindSailPatches));
            harmony.PatchAll(typeof(TailwindSailClothPatches));
        }

        public override void AddTranslations(Dictionary<string, string> english, Dictionary<string, string> russian)
        {
            // Writes one text to both dictionaries under the same prefixed key, so "tt_sail"
            // becomes winemaking_tailwind_tt_sail, the token TailwindSailText localizes. The $1
            // and $2 placeholders are filled with the values it passes.
            void T(string key, string en, string ru)
            {
                english["winemaking_tailwind_" + key] = en;
                russian["winemaking_tailwind_" + key] = ru;
            }
            T("tt_sail", "Ship under sail: $1 speed", "Корабль под парусом: $1 к скорости");
            T("tt_gust", "Each puff: $1 more for a moment", "Каждый клубок: ещё $1 ненадолго");
            T("tt_gust_special", "Each puff: $1 more for a moment (a special one: $2)", "Каждый клубок: ещё $1 ненадолго, особый — $2");
            T("tt_headwind", "Against the wind: $1 faster than rowing", "Против ветра: на $1 быстрее, чем на вёслах");
            T("effect_nosail", "Now and then you let out a short rude noise and a small puff of gas behind you.", "Время от времени — короткий неприличный звук и клубок газа позади.");
        }
    }
}
