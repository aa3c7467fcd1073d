/*
 * Registers wine blindness with the feature system. It binds the client circle-bonus setting,
 * applies the Harmony patches that attach the screen overlay when the hud wakes, and builds the
 * SE_Blind template and registers it through Jotunn's item manager. It also supplies the English
 * and Russian texts that the template's "$" keys name. Order 75 runs it before features that keep
 * the default order of 100.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Blindness
{
    /// <summary>Wine blindness: registers the status effect, its config, overlay patches and texts.</summary>
    internal sealed class BlindnessFeature : global::Winemaking.Core.Feature
    {
        public override int Order => 75;
        public override void BindConfig(ConfigFile config) => BlindnessConfig.Bind(config);
        public override void Patch(Harmony harmony) => harmony.PatchAll(typeof(BlindnessPatches));

        /// <summary>Creates and registers the blindness status effect and keeps it as 'Blindness.Template'.</summary>
        public override void RegisterPrefabs()
        {
            var se = ScriptableObject.CreateInstance<SE_Blind>();
            se.name = Blindness.SEName;
            se.m_name = "$winemaking_blind_se";
            se.m_tooltip = "$winemaking_blind_tooltip";
            // Null on a headless instance or when the embedded PNG can't be loaded, so the status
            // effect then has no icon.
            se.m_icon = BlindnessIcon.Load();
            // Default duration and circle
            se.m_ttl = Blindness.DefaultSeconds;
            // Fraction of the short screen side; a positive skill level passed to SetLevel
            // replaces it for each application.
            se.m_circle = Blindness.DefaultCircle;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            // Blindness.Apply adds this template for the owning player and falls back to the hash
            // while it is still null.
            Blindness.Template = se;
        }

        public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            en["winemaking_blind_se"] = "Blindness";
            ru["winemaking_blind_se"] = "\u0421\u043b\u0435\u043f\u043e\u0442\u0430";
            en["winemaking_blind_msg"] = "You are blinded";
            ru["winemaking_blind_msg"] = "\u0412\u044b \u043e\u0441\u043b\u0435\u043f\u043b\u0438";
            en["winemaking_blind_tooltip"] =
                "Darkness has closed in: only a small circle ahead is still visible.";
            ru["winemaking_blind_tooltip"] =
                "\u0422\u044c\u043c\u0430 \u0441\u043e\u043c\u043a\u043d\u0443\u043b\u0430\u0441\u044c: \u0432\u0438\u0434\u043d\u043e \u043b\u0438\u0448\u044c "
                + "\u043d\u0435\u0431\u043e\u043b\u044c\u0448\u043e\u0439 \u043a\u0440\u0443\u0433 \u0432\u043f\u0435\u0440\u0435\u0434\u0438.";
        }
    }
}
