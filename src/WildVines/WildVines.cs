using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.WildVines;

/// <summary>
/// Builds one wild vine prefab per grape variety.
/// </summary>
internal static class WildVines
{
    public static void Register()
    {
        foreach (var v in GrapeVariety.All)
            CreatePrefab(v);
    }

    private static void CreatePrefab(GrapeVariety v)
    {
        // Клон базового Pickable-куста, у которого уже есть все компоненты сбора.
        var prefab = PrefabManager.Instance.CreateClonedPrefab(v.WildVinePrefab, "RaspberryBush");

        // Исходная модель куста и viewblock удаляются; визуал лозы строит VineModels,
        // стиль при спавне берётся из ZDO.
        foreach (var junk in new[] { "model", "viewblock" })
        {
            // Both children may be missing; missing ones are skipped.
            var t = prefab.transform.Find(junk);
            if (t != null)
                Object.DestroyImmediate(t.gameObject);
        }

        // У ягодного куста есть разрушение и дроп после него — для лозы это лишнее,
        // так что оба компонента убираются.
        Object.DestroyImmediate(prefab.GetComponent<DropOnDestroyed>());
        // Removed before VineModels.Build adds the vine visuals.
        Object.DestroyImmediate(prefab.GetComponent<Destructible>());

        // Reset so the vine model is not scaled by the source bush's scale.
        prefab.transform.localScale = Vector3.one;
        VineModels.Build(prefab, v);

        var pickable = prefab.GetComponent<Pickable>();
        pickable.m_itemPrefab = GrapeItems.Grapes[v.Id].ItemPrefab;
        pickable.m_amount = v.HarvestMin;
        pickable.m_overrideName = v.WildVineToken;
        pickable.m_respawnTimeMinutes = WildVine.RegrowMinutes(v.RegrowDays);
        // The model built by VineModels must contain "bunches", or this throws.
        pickable.m_hideWhenPicked = prefab.transform.Find(VineModels.BunchesRoot).gameObject;
        pickable.m_maxLevelBonusChance = 0f;
        // Своя пустая таблица вместо общей ванильной: m_extraDrops никогда не бывает null.
        pickable.m_extraDrops = new DropTable();
        // Собранные грозди появляются чуть выше земли.
        pickable.m_spawnOffset = 0.9f;

        // Added last; the Pickable patches key on this component to tell vines from other
        // pickables.
        prefab.AddComponent<WildVine>().VarietyId = v.Id;

        PrefabManager.Instance.AddPrefab(prefab);
    }
}
