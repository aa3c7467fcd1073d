using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Logger = Jotunn.Logger;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// The wine block: the fermentation barrel, the aging barrel, the wine
    /// consumables and their status effect. This class owns the translation
    /// pass; FermentationConfig owns the bindings.
    /// </summary>
    internal sealed class FermentationFeature : Feature
    {
        /// <summary>
        /// The Order value sets this feature's place relative to the other features.
        /// </summary>
        public override int Order => 60;

        public override void BindConfig(ConfigFile config)
        {
            // Only delegates; the bindings themselves live in FermentationConfig.
            FermentationConfig.Bind(config);
        }

        public override void Patch(Harmony harmony)
        {
            // The two patch classes are applied separately; removing either one drops its hooks.
            harmony.PatchAll(typeof(FermentationPatches));
            harmony.PatchAll(typeof(TastingPatches));
        }

        public override void RegisterPrefabs()
        {
            // The status effect is registered before the items and barrels, which may refer to it.
            RegisterStatusEffect();

            WineItems.Register();

            BarrelPrefabs.Register();

            // Logs the counts so a registration mismatch shows up at startup.
            WinemakingPlugin.Log.LogInfo(
                "registered " + BarrelPrefabs.FermentPrefab + ", "
                + BarrelPrefabs.AgingPrefab + " and " + Enumerable.Count(WineRecipe.Prefabs)
                + " wine vessels (" + WineRecipe.All.Length + " recipes, " + WineRecipe.SpoiledKinds.Length
                + " spoiled kinds)");
        }

        /// <summary>Registers the wine status effect.</summary>
        private static void RegisterStatusEffect()
        {
            var se = ScriptableObject.CreateInstance<SE_Wine>();
            // The prefab name is the lookup key for the effect; m_name is a translation token
            // whose "winemaking_wine_se" key is added in FermentationTexts.
            se.name = SE_Wine.SEName;
            se.m_name = "$winemaking_wine_se";
            // 480 s equals the default young duration of 8 minutes; the TTL actually applied is
            // whatever the drinking code sets.
            se.m_ttl = 480f;
            // The second argument false is passed unchanged to Jotunn's CustomStatusEffect.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            FermentationTexts.Add(en, ru);
        }
    }

    /// <summary>
    /// Harmony wiring: drinking goes through the wine's own path, wines are not
    /// consumable through the regular check, the inventory grid and hotkey bar
    /// get wine overlays, and a barrel that still holds a vessel can't be removed.
    /// </summary>
    [HarmonyPatch]
    internal static class FermentationPatches
    {
        /// <summary>
        /// Drinking goes through the wine's own path (see WineDrinking).
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static bool ConsumeItem(Player __instance, Inventory inventory, ItemDrop.ItemData item,
            bool checkWorldLevel, ref bool __result)
        {
            // Items other than wine fall through to the game's own ConsumeItem.
            if (!WineItems.Is(item))
            {
                return true;
            }

            // Skipping the original means wines never use the regular food path; the return value
            // of WineDrinking becomes the game's result.
            __result = WineDrinking.Drink(__instance, inventory, item, checkWorldLevel);
            return false;
        }

        /// <summary>
        /// A wine never passes the regular consumable check.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "CanConsumeItem")]
        private static void CanConsumeItem(ItemDrop.ItemData item, ref bool __result)
        {
            // Only a true result is overturned, so a wine that already fails the game's check
            // keeps its original answer.
            if (__result && WineItems.Is(item))
            {
                // Blocking the regular check leaves drinking to the ConsumeItem prefix above.
                __result = false;
            }
        }

        /// <summary>
        /// After an inventory grid is rebuilt, the wine overlays are refreshed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static void InventoryGridUpdate(InventoryGrid __instance)
        {
            // Runs after the original so the overlays are drawn over slots the game has just
            // rebuilt.
            WineUi.AfterGridUpdate(__instance);
        }

        /// <summary>
        /// After the hotkey bar repaints its slots, the wine labels are refreshed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        private static void HotkeyBarUpdate(HotkeyBar __instance)
        {
            // Runs after the original so the wine labels are not overwritten by the icon repaint.
            WineUi.AfterHotbarUpdate(__instance);
        }

        /// <summary>
        /// A barrel that still holds a vessel is not removable until the vessel is
        /// taken out. A disabled barrel falls through to the original answer.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static void CanBeRemoved(Piece __instance, ref bool __result)
        {
            // The check applies only when removal would otherwise be allowed, and never turns a
            // false into a true.
            if (__result
                && __instance.TryGetComponent<WineBarrel>(out var barrel)
                && barrel.enabled && !barrel.IsEmpty)
            {
                // This keeps a loaded vessel from being lost when its barrel is dismantled.
                __result = false;
            }
        }
    }
}
