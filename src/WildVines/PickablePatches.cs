/*
 * Harmony patches that turn a Pickable carrying WildVine into a repeating harvest. Each pick rolls
 * a bunch count and an optional cutting, the respawn time follows the variety's RegrowDays, and
 * the hover text shows the time left until regrowth. Other pickables pass through untouched. The
 * pick time stored in the ZDO is the shared clock that both UpdateRespawn and GetHoverText read.
 */
using HarmonyLib;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.WildVines;

/// <summary>Кулдаун вместо одного сбора и случайное число гроздей при сборе.</summary>
[HarmonyPatch(typeof(Pickable))]
internal static class PickablePatches
{
    /// <summary>
    /// Shared empty table, assigned on a pick when the cutting chance is zero.
    /// </summary>
    private static readonly DropTable EmptyDrops = new();
    private static readonly AccessTools.FieldRef<Pickable, long> PickedTimeField =
        AccessTools.FieldRefAccess<Pickable, long>("m_pickedTime");

    [HarmonyPostfix]
    [HarmonyPatch("Awake")]
    private static void Awake(Pickable __instance)
    {
        if (__instance.TryGetComponent<WildVine>(out var vine))
            __instance.m_respawnTimeMinutes = vine.CurrentRegrowMinutes;
    }

    [HarmonyPrefix]
    [HarmonyPatch("RPC_Pick")]
    private static bool RPC_Pick(Pickable __instance)
    {
        if (!__instance.TryGetComponent<WildVine>(out var vine))
            return true;

        var nview = __instance.GetComponent<ZNetView>();
        // Only the ZDO owner rerolls the harvest; other peers run the original RPC unchanged.
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
            return true;
        // A false result from a Harmony prefix skips the original, so picking an already picked
        // vine does nothing.
        if (__instance.GetPicked() || nview.GetZDO().GetBool(ZDOVars.s_picked, __instance.m_defaultPicked))
            return false;

        var config = WildVineConfig.For(vine.Variety);
        // Config allows Min above Max, so the bounds are ordered first; the int overload of
        // Random.Range excludes its top, hence max + 1. Example: Min 5, Max 3 rolls Range(3, 6),
        // giving 3 to 5 bunches.
        var min = Mathf.Min(config.HarvestMin.Value, config.HarvestMax.Value);
        var max = Mathf.Max(config.HarvestMin.Value, config.HarvestMax.Value);
        __instance.m_amount = Random.Range(min, max + 1);
        __instance.m_respawnTimeMinutes = vine.CurrentRegrowMinutes;

        // Черенок — отдельным броском на каждый сбор, помимо гроздей.
        var chance = config.CuttingChance.Value;
        // Rebuilt on every pick from the current chance; a zero chance gets the shared empty table
        // instead.
        __instance.m_extraDrops = chance > 0f
            ? new DropTable
            {
                m_dropMin = 1, m_dropMax = 1, m_dropChance = chance,
                m_drops = { new DropTable.DropData
                {
                    m_item = GrapeItems.Cuttings[vine.VarietyId].ItemPrefab,
                    m_stackMin = 1, m_stackMax = 1, m_weight = 1f, m_dontScale = true,
                } },
            }
            : EmptyDrops;
        return true;
    }

    /// <summary>Время сбора из ZDO переносится в поле m_pickedTime перед проверкой отрастания.</summary>
    [HarmonyPrefix]
    [HarmonyPatch("UpdateRespawn")]
    private static void UpdateRespawn(Pickable __instance)
    {
        if (!__instance.TryGetComponent<WildVine>(out _))
            return;
        var nview = __instance.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            var zdoTime = nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
            // Values of 1 or below are skipped, which leaves the private field as it was.
            if (zdoTime > 1)
                PickedTimeField(__instance) = zdoTime;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch("ShouldRespawn")]
    private static void ShouldRespawn(Pickable __instance)
    {
        if (__instance.TryGetComponent<WildVine>(out var vine))
            __instance.m_respawnTimeMinutes = vine.CurrentRegrowMinutes;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Pickable.GetHoverText))]
    private static void GetHoverText(Pickable __instance, ref string __result)
    {
        if (!__instance.GetPicked() || !__instance.TryGetComponent<WildVine>(out var vine))
            return;

        var nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || ZNet.instance == null)
            return;
        var zdoTime = nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        // The ZDO holds DateTime ticks. With nothing stored, elapsed is 0 and the full regrow time
        // is shown.
        var elapsed = zdoTime > 1 ? (ZNet.instance.GetTime() - new System.DateTime(zdoTime)).TotalSeconds : 0d;
        var leftSeconds = System.Math.Max(0d, vine.CurrentRegrowMinutes * 60d - elapsed);

        __result = Localization.instance.Localize(__instance.GetHoverName() + "\n$winemaking_vine_regrows", FormatGameTime(leftSeconds));
    }

    internal static string FormatGameTime(double realSeconds)
    {
        // Real seconds become game hours through the day length, rounded up. Example: 2700 s with
        // an 1800 s day is 1.5 days, or 36 h, shown as 1 d 12 h. One hour or less shows the soon
        // text.
        var gameHours = Mathf.CeilToInt((float)(realSeconds / WildVine.DayLengthSeconds * 24));
        if (gameHours <= 1)
            return Localization.instance.Localize("$winemaking_time_soon");
        var days = gameHours / 24;
        var hours = gameHours % 24;
        return days > 0
            ? Localization.instance.Localize("$winemaking_time_dh", days.ToString(), hours.ToString())
            : Localization.instance.Localize("$winemaking_time_h", hours.ToString());
    }
}
