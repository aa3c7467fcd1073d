using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace Winemaking.Core
{
    /// <summary>One self-contained mod behavior with its config, translations, Harmony patches
    /// and prefabs; the plugin calls these methods.</summary>
    internal abstract class Feature
    {
        /// <summary>Execution order (ascending).</summary>
        public virtual int Order => 100;

        /// <summary>
        /// Every method here is a no-op by default; a feature overrides only what it uses.
        /// </summary>
        public virtual void BindConfig(ConfigFile config) { }
        /// <summary>Adds English and Russian texts for the feature.</summary>
        public virtual void AddTranslations(Dictionary<string, string> english, Dictionary<string, string> russian) { }
        /// <summary>
        /// Patches are applied here.
        /// </summary>
        public virtual void Patch(Harmony harmony) { }
        /// <summary>Registers the feature's prefabs and status effects.</summary>
        public virtual void RegisterPrefabs() { }
    }
}
