using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.ShamanDrop
{
    /// <summary>
    /// Dark vine cutting from a regular greydwarf shaman: 1 pc, chance from a config (0 = off).
    /// Drop rules are vanilla: the chance is not multiplied by either stars or the number of players.
    /// </summary>
    internal sealed class ShamanDropFeature : Feature
    {
        /// <summary>
        /// Order 20 among features.
        /// </summary>
        public override int Order => 20;

        public override void BindConfig(ConfigFile config)
        {
            ShamanDrop.CuttingChance = config.BindConfig("Drops", "GreydwarfShamanDarkCuttingChance", 0.15f,
                Texts.Cfg(
                    "Chance that a regular Greydwarf shaman (Greydwarf_Shaman) drops one dark vine cutting. " +
                    "Follows vanilla drop rules: the chance is not multiplied by stars or the number of players.",
                    "Шанс, что обычный грейдворф-шаман (Greydwarf_Shaman) оставит один черенок тёмной лозы. " +
                    "Работает по правилам ванильной добычи: шанс не умножается на звёзды и число игроков."),
                synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 1f));
        }

        /// <summary>
        /// Registration only subscribes; the prefab is looked up later, once prefabs are
        /// registered.
        /// </summary>
        public override void RegisterPrefabs() => ShamanDrop.Init();
    }

    internal static class ShamanDrop
    {
        public static ConfigEntry<float> CuttingChance = null!;

        /// <summary>The regular shaman's prefab name.</summary>
        public const string ShamanPrefab = "Greydwarf_Shaman";

        /// <summary>null until resolved: the prefab is not loaded yet when the config is bound.</summary>
        private static CharacterDrop.Drop? _drop;

        /// <summary>
        /// Adds the cutting to the shaman's <see cref="CharacterDrop"/>, or adopts an entry that is
        /// already there, and applies the configured chance to it.
        /// </summary>
        public static void Register()
        {
            // Until ZNetScene exists there is no prefab to look up.
            GameObject? prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ShamanPrefab) : null;
            CharacterDrop? characterDrop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (characterDrop == null)
            {
                WinemakingPlugin.Log.LogError($"{ShamanPrefab} with CharacterDrop not found, cutting drop is not added");
                return;
            }

            // The dark variety's cutting prefab must exist by now; the null-forgiving operator
            // assumes it.
            GameObject cutting = GrapeItems.Cuttings[GrapeVariety.Dark.Id].ItemPrefab!;
            // A shaman prefab that already carries this cutting: do not stack a second Drop on it --
            // adopt the existing one and just apply our config to it.
            _drop = characterDrop.m_drops.Find(d => d.m_prefab != null && d.m_prefab.name == cutting.name);
            if (_drop == null)
            {
                // One fixed piece, with no scaling by stars or player count, matching the config
                // text.
                _drop = new CharacterDrop.Drop
                {
                    m_prefab = cutting,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_onePerPlayer = false,
                    m_levelMultiplier = false,
                    m_dontScale = true,
                };
                // The same Drop object is kept in _drop, so later config changes reach the live
                // entry.
                characterDrop.m_drops.Add(_drop);
            }

            // The chance is set here rather than at creation, so re-registering or an adopted
            // entry gets the current value.
            ApplyConfig();
        }

        public static void Init()
        {
            // Synced config changes rewrite the chance on the entry already in the shaman's drops.
            SyncedConfig.Changed += ApplyConfig;
            PrefabManager.OnPrefabsRegistered += Register;
        }

        private static void ApplyConfig()
        {
            // Before the entry is resolved there is nothing to update; Register applies the value
            // later.
            if (_drop != null)
                _drop.m_chance = CuttingChance.Value;
        }
    }
}
