using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Grapes;

/// <summary>
/// Items per variety: grapes (ripe bunches, eaten as food) and cuttings (cutting + bud for
/// planting). Grapes are clones of Vineberry with the variety material; cuttings are clones
/// of VineberrySeeds with a new model.
/// </summary>
internal static class GrapeItems
{
    public static readonly Dictionary<string, CustomItem> Grapes = new();
    public static readonly Dictionary<string, CustomItem> Cuttings = new();

    /// <summary>Cached leaf material of the cuttings.</summary>
    private static Material _cuttingLeaf;

    public static void Register()
    {
        var baseMat = FindMaterial("Vineberry", "vineberry_mat");
        var saplingHealthy = PrefabManager.Cache.GetPrefab<GameObject>("VineAsh_sapling")
            .transform.Find("healthy"); // VineAsh sapling — the cutting model

        foreach (var v in GrapeVariety.All)
        {
            var berryMat = Visuals.BerryMaterial(v, baseMat);
            Grapes[v.Id] = CreateGrape(v, berryMat);
            Cuttings[v.Id] = CreateCutting(v, saplingHealthy, berryMat);
        }
        // Changed config is pushed into prefabs already created, without recreating them.
        SyncedConfig.Changed += GrapeFood.ApplyAll;
        // Deferred until ObjectDB has items, because the Feaster prefab is looked up there.
        ItemManager.OnItemsRegistered += AddToFeaster;
    }

    /// <summary>Grapes onto the Feaster piece table, so they can be placed on tables.</summary>
    private static void AddToFeaster()
    {
        var feaster = ObjectDB.instance?.GetItemPrefab("Feaster")?.GetComponent<ItemDrop>();
        var table = feaster?.m_itemData.m_shared.m_buildPieces;
        if (table == null)
        {
            WinemakingPlugin.Log.LogWarning("Feaster piece table not found: grapes cannot be placed on tables");
            return;
        }
        foreach (var item in Grapes.Values)
            if (!table.m_pieces.Contains(item.ItemPrefab)) table.m_pieces.Add(item.ItemPrefab);
    }

    /// <summary>Ripe grape: eaten like food, also placeable on tables as a piece.</summary>
    private static CustomItem CreateGrape(GrapeVariety v, Material berry)
    {
        var item = new CustomItem(v.GrapePrefab, "Vineberry", new ItemConfig
        {
            Name = v.GrapeToken, Description = v.GrapeToken + "_desc",
            StackSize = 50, Weight = 0.1f,
        });
        var prefab = item.ItemPrefab;
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        // No status effect inherited from Vineberry on eating.
        shared.m_consumeStatusEffect = null;
        shared.m_foodEitr = 0f;
        shared.m_isDrink = false;
        GrapeFood.Apply(v, shared);

        var piece = prefab.GetComponent<Piece>();
        if (piece != null) // for placement on tables
        {
            piece.m_name = v.GrapeToken;
            piece.m_description = v.GrapeToken + "_desc";
            // Placing the piece consumes one bunch; m_recover returns it when the piece is
            // removed.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = item.ItemDrop, m_amount = 1, m_recover = true } };
        }

        Visuals.ReplaceMaterials(prefab, m => m.name.StartsWith("vineberry") ? berry : null);
        SetIcon(item, Quaternion.Euler(20f, -30f, 10f));
        // The piece icon is copied only after SetIcon, which leaves icons unchanged in headless or
        // when rendering fails.
        if (piece != null && item.ItemDrop.m_itemData.m_shared.m_icons is { Length: > 0 })
            piece.m_icon = item.ItemDrop.m_itemData.m_shared.m_icons[0];

        ItemManager.Instance.AddItem(item);
        return item;
    }

    /// <summary>Cutting: the sapling model with a variety bud.</summary>
    private static CustomItem CreateCutting(GrapeVariety v, Transform sapling, Material berry)
    {
        var item = new CustomItem(v.CuttingPrefab, "VineberrySeeds", new ItemConfig
        {
            Name = v.CuttingToken, Description = v.CuttingToken + "_desc",
            StackSize = 50, Weight = 0.2f,
        });
        var prefab = item.ItemPrefab;

        // Drop the seed model; the cutting is the sapling mesh with its leaf material.
        UnityEngine.Object.DestroyImmediate(prefab.GetComponent<LODGroup>());
        // Removes every renderer child of the cloned seed model, so only the meshes added below
        // render.
        foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            UnityEngine.Object.DestroyImmediate(r.gameObject);

        var stem = new GameObject("cutting");
        stem.transform.SetParent(prefab.transform, false);
        // Shrunk, laid on its side and lowered a little.
        stem.transform.localPosition = new Vector3(0f, -0.1f, 0f);
        stem.transform.localRotation = Quaternion.Euler(0f, 0f, 70f);
        stem.transform.localScale = Vector3.one * 0.3f;
        stem.AddComponent<MeshFilter>().sharedMesh = sapling.GetComponent<MeshFilter>().sharedMesh;
        stem.AddComponent<MeshRenderer>().sharedMaterial = CuttingLeafMaterial(sapling.GetComponent<MeshRenderer>().sharedMaterial);

        // Variety bud: cluster from Vineberry/attach with the variety material, on the edge of the cutting.
        var bud = new GameObject("variety");
        bud.transform.SetParent(prefab.transform, false);
        bud.transform.localPosition = new Vector3(-0.16f, 0f, 0.04f);
        bud.transform.localRotation = Quaternion.Euler(0f, 0f, -20f);
        bud.transform.localScale = Vector3.one * 0.45f;
        bud.AddComponent<MeshFilter>().sharedMesh = VineberryClusterMesh();
        bud.AddComponent<MeshRenderer>().sharedMaterial = berry;

        SetIcon(item, Quaternion.Euler(25f, -40f, 0f));
        ItemManager.Instance.AddItem(item);
        return item;
    }

    /// <summary>Item icon — rendered from the prefab (RenderManager); skipped in headless.</summary>
    private static void SetIcon(CustomItem item, Quaternion rotation)
    {
        if (Visuals.IsHeadless) return;
        var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(item.ItemPrefab)
        {
            Rotation = rotation, Width = 128, Height = 128, UseCache = false,
        });
        if (icon != null) item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
    }

    /// <summary>Cutting leaves: recolored sapling material, scaled by (0.2, 0.75); created once.</summary>
    private static Material CuttingLeafMaterial(Material saplingMat)
        => _cuttingLeaf ??= Visuals.Recolored(saplingMat, hue: 0.27f, saturation: 0.6f, valueRange: new Vector2(0.2f, 0.75f),
            name: "winemaking_cutting_leaf");

    /// <summary>Bud cluster mesh — Vineberry/attach from the Jotunn cache.</summary>
    public static Mesh VineberryClusterMesh()
        => PrefabManager.Cache.GetPrefab<GameObject>("Vineberry").transform.Find("attach")
            .GetComponent<MeshFilter>().sharedMesh;

    /// <summary>Source material from a vanilla prefab by the name of the material asset.</summary>
    public static Material FindMaterial(string prefab, string materialName)
    {
        var go = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.sharedMaterials)
                if (m != null && m.name == materialName) return m;
        // Throws rather than returning null, so a renamed vanilla asset stops registration right
        // away.
        throw new InvalidOperationException($"material {materialName} not found on {prefab}");
    }
}
