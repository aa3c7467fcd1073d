/*
 * Hooks the game's placement flow so that vine planting goes through a request to the server
 * instead of vanilla piece placement, and registers the trellis and the planting piece for each
 * variety. Harmony postfixes on the local player's ghost update and on the crosshair keep
 * PlantingPreview current and show its status. The TryPlacePiece prefix reads that preview and
 * hands a valid target to PlantingClient. PlantingPrefabs builds the trellis prefab with its
 * posts, snap points and disabled slot triggers, builds one cultivator piece per grape variety,
 * and re-applies the trellis recipe whenever the synced config changes. Planting pieces exist only
 * for placement: PlantingPiece deletes any owned instance that reaches the world.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.Planting;

[HarmonyPatch]
internal static class PlantingPatches
{
    // The client always acts on the local player only.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static void UpdatePlacementGhost(Player __instance, bool flashGuardStone)
    {
        // PlantingPreview is static shared state, so an update from any other player object would
        // overwrite the local player's preview.
        if (__instance == Player.m_localPlayer)
            PlantingPreview.AfterUpdateGhost(__instance, flashGuardStone);
    }

    // Vanilla is skipped for planting pieces; the plant is requested from the server.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static bool TryPlacePiece(Player __instance, Piece piece, ref bool __result)
    {
        // A null piece or a piece without a PlantingPiece component returns true, which lets
        // vanilla placement run unchanged.
        var own = piece != null ? piece.GetComponent<PlantingPiece>() : null;
        if (own == null) return true;
        // Runs the ghost update again, with true, right before the preview is read, so Piece,
        // Result, Target and Slot describe the current aim.
        PlantingPreview.UpdateGhost.Invoke(__instance, new object[] { true });
        // Any failure (no preview piece, a result other than Ok, or no target) shows the text from
        // PlantingTexts.Reason at screen center and reports the placement as failed. For example,
        // a SlotTaken result shows the "already planted" text.
        if (PlantingPreview.Piece == null || PlantingPreview.Result != PlantResult.Ok ||
            PlantingPreview.Target == null)
        {
            __instance.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize(PlantingTexts.Reason(PlantingPreview.Result)));
            __result = false;
            return false;
        }
        // On success the outcome of the plant request becomes the placement result. Returning
        // false in both branches keeps vanilla from instantiating the planting piece itself.
        __result = PlantingClient.RequestPlant(__instance, PlantingPreview.Target,
            PlantingPreview.Slot, own.Variety);
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    private static void UpdateCrosshair(Hud __instance, Player player)
    {
        // This runs after vanilla has filled the hover label, so the preview status overwrites it.
        // Outside place mode, or with no planting preview, the vanilla text stays.
        if (PlantingPreview.Piece == null || player == null || !player.InPlaceMode()) return;
        HoverText.Set(__instance, PlantingPreview.StatusText(player));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void PlayerUpdate(Player __instance)
    {
        // PlantingClient.Tick is driven from here, once per frame of the local player.
        if (__instance == Player.m_localPlayer) PlantingClient.Tick();
    }

    /// <summary>
    /// Registers the planting network handlers each time a game session starts.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static void GameStart() => PlantingNet.Register();
}

/// <summary>
/// Writes the HUD hover label through reflection, because m_hoverName is reached by name. The text
/// property is looked up once from the label's runtime type and then reused. If the field is not
/// found or holds null, Set does nothing.
/// </summary>
internal static class HoverText
{
    private static readonly System.Reflection.FieldInfo Label =
        AccessTools.Field(typeof(Hud), "m_hoverName");
    private static System.Reflection.PropertyInfo _text;

    public static void Set(Hud hud, string text)
    {
        var label = Label?.GetValue(hud);
        if (label == null) return;
        _text ??= label.GetType().GetProperty("text");
        _text.SetValue(label, text);
    }
}

/// <summary>
/// Holds the trellis and planting prefabs and the vanilla effects they reuse. Register reads the
/// fence, sapling and raspberry bush prefabs from the Jotunn cache, so it must run once those are
/// loaded.
/// </summary>
internal static class PlantingPrefabs
{
    public const string TrellisPrefab = "Winemaking_Trellis";
    public const string TrellisToken = "$winemaking_planting_trellis";

    // Both planting places lie on the same line: one post at +1, another at -1.
    public const float PostX = 1f;
    /// <summary>
    /// The post colliders and the top snap points both use this height, so changing it moves both
    /// of them.
    /// </summary>
    public const float PostHeight = 1.95f;
    // Heights of the crossbars between the posts.
    public static readonly float[] RailHeights = { 0.95f, 1.65f };

    // The trellis icon: rotation around Y in the prefab's own frame.
    public const float TrellisIconYaw = -150f;

    /// <summary>
    /// Register fills these. PlantPieces is keyed by variety Id; PlantEffect and PickEffect come
    /// from the vanilla sapling and raspberry bush.
    /// </summary>
    public static CustomPiece Trellis;
    public static readonly Dictionary<string, CustomPiece> PlantPieces = new();
    public static EffectList PlantEffect, PickEffect;

    /// <summary>
    /// Upper-cases the first letter of the Id: an Id of "light" gives "Winemaking_PlantVineLight".
    /// </summary>
    public static string PlantPrefabName(GrapeVariety v) =>
        "Winemaking_PlantVine" + char.ToUpperInvariant(v.Id[0]) + v.Id.Substring(1);

    public static void Register()
    {
        var fence = PrefabManager.Cache.GetPrefab<GameObject>("wood_fence");
        var vanillaSapling = PrefabManager.Cache.GetPrefab<GameObject>("VineAsh_sapling");
        var berryBush = PrefabManager.Cache.GetPrefab<GameObject>("RaspberryBush");
        // vanilla feedback: place and pick effects
        PlantEffect = vanillaSapling.GetComponent<Piece>().m_placeEffect;
        PickEffect = berryBush.GetComponent<Pickable>().m_pickEffector;

        Trellis = CreateTrellis(fence);
        PieceManager.Instance.AddPiece(Trellis);
        foreach (var v in GrapeVariety.All)
        {
            var piece = CreatePlantPiece(v, vanillaSapling);
            PieceManager.Instance.AddPiece(piece);
            // If two varieties share an Id, the later piece replaces the earlier one in the
            // dictionary.
            PlantPieces[v.Id] = piece;
        }

        // Applied once now, so that values already synced take effect, and then again on every
        // config change.
        ApplyConfig();
        SyncedConfig.Changed += ApplyConfig;
    }

    // The trellis recipe changes with the server config; the piece object is shared.
    private static void ApplyConfig()
    {
        // Only the Wood and RoundLog entries are updated, matched by item prefab name; other
        // requirements keep their amounts. The existing requirement objects are changed in place,
        // so every user of this Piece sees the new amounts.
        if (Trellis?.Piece == null) return;
        foreach (var req in Trellis.Piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            switch (req.m_resItem.name)
            {
                case "Wood": req.m_amount = PlantingConfig.TrellisWood.Value; break;
                case "RoundLog": req.m_amount = PlantingConfig.TrellisRoundLog.Value; break;
            }
        }
    }

    private static CustomPiece CreateTrellis(GameObject fence)
    {
        var root = EmptyPrefab(TrellisPrefab, "piece");
        var srcPiece = fence.GetComponent<Piece>();
        var piece = root.AddComponent<Piece>();
        // The piece is ground-only, stays out of water and can be rotated. The wear settings below
        // take the fence's damage modifiers and effects but set their own health of 400.
        piece.m_groundOnly = true;
        piece.m_clipGround = true;
        piece.m_noInWater = true;
        piece.m_noVines = true;
        piece.m_canRotate = true;
        piece.m_placeEffect = srcPiece.m_placeEffect;
        var wear = fence.GetComponent<WearNTear>();
        var wnt = root.AddComponent<WearNTear>();
        wnt.m_health = 400f;
        wnt.m_materialType = WearNTear.MaterialType.Wood;
        wnt.m_noRoofWear = true;
        wnt.m_noSupportWear = true;
        wnt.m_supports = true;
        wnt.m_damages = wear.m_damages;
        wnt.m_hitEffect = wear.m_hitEffect;
        wnt.m_destroyedEffect = wear.m_destroyedEffect;
        wnt.m_switchEffect = wear.m_switchEffect;
        wnt.m_autoCreateFragments = false;

        var model = new GameObject("model");
        model.transform.SetParent(root.transform, false);
        BuildTrellisModel(model.transform);
        // Each post gets a collider and two snap points at x = -1 and +1, bottom and top.
        // a narrow collider per post; the middle between the posts stays open
        for (var i = 0; i < 2; i++)
        {
            // With PostX = 1, side is -1 for i = 0 and +1 for i = 1. Each collider is 0.22 wide
            // and centred at half the post height (0.975), so it spans from the ground to 1.95.
            var side = i == 0 ? -1f : 1f;
            var post = new GameObject($"collider_post{i}") { layer = root.layer };
            post.transform.SetParent(root.transform, false);
            var postCollider = post.AddComponent<BoxCollider>();
            postCollider.center = new Vector3(side, PostHeight / 2f, 0f);
            postCollider.size = new Vector3(0.22f, PostHeight, 0.22f);
            // snap to another wooden wall: a vine trellis can be built in a row
            AddSnapPoint(root.transform, $"$hud_snappoint_bottom {i}", new Vector3(side, 0f, 0f));
            AddSnapPoint(root.transform, $"$hud_snappoint_top {i}", new Vector3(side, PostHeight, 0f));
        }
        // trigger spaces which define the planting places, one on each side
        var nonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");
        // VineSlot.Index ties each trigger to the slot index used by Trellis.GetSlot; the trigger
        // colliders start disabled on the non-solid layer.
        for (var i = 0; i < VineSlotState.SlotCount; i++)
        {
            var space = new GameObject($"slot{i}") { layer = nonSolidLayer };
            space.transform.SetParent(root.transform, false);
            var col = space.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.enabled = false;
            var slot = space.AddComponent<VineSlot>();
            slot.Index = i;
        }

        // The Trellis component is added only after the posts, snap points and slot objects exist
        // under the root.
        root.AddComponent<Trellis>();

        // The requirement amounts are the config values at the moment of creation; ApplyConfig
        // keeps them in step afterwards.
        return new CustomPiece(root, true, new PieceConfig
        {
            Name = TrellisToken,
            Description = "$winemaking_planting_trellis_desc",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            Usage = new[] { PieceUsages.Misc, PieceUsages.Crafting },
            CraftingStation = "piece_workbench",
            Icon = TrellisIcon(srcPiece),
            Requirements = new[]
            {
                new RequirementConfig("Wood", PlantingConfig.TrellisWood.Value, 0, true),
                new RequirementConfig("RoundLog", PlantingConfig.TrellisRoundLog.Value, 0, true),
            },
        });
    }

    /// <summary>
    /// Shared by the prefab and the icon stage, so the icon shows the same geometry. Posts start
    /// 0.3 below the origin, and with PostX = 1 each crossbar runs from x = -1.08 to 1.08.
    /// </summary>
    private static void BuildTrellisModel(Transform model)
    {
        // the two posts
        VineKit.AddRail(model, new Vector3(-PostX, -0.3f, 0f), new Vector3(-PostX, PostHeight, 0f), 1.15f);
        VineKit.AddRail(model, new Vector3(PostX, -0.3f, 0f), new Vector3(PostX, PostHeight, 0f), 1.15f);
        // the crossbars reach slightly past the posts
        foreach (var height in RailHeights)
            VineKit.AddRail(model, new Vector3(-PostX - 0.08f, height, 0f), new Vector3(PostX + 0.08f, height, 0f), 0.55f);
    }

    private static void AddSnapPoint(Transform parent, string name, Vector3 position)
    {
        // The marker has no components of its own. It is left inactive, and only its snappoint tag
        // and its local position matter.
        var snap = new GameObject(name) { tag = "snappoint" };
        snap.transform.SetParent(parent, false);
        snap.transform.localPosition = position;
        snap.SetActive(false);
    }

    /// <summary>
    /// Builds a cultivator piece for one variety. The piece carries PlantingPiece with the variety
    /// Id and costs one cutting, which is not recovered. Its icon is the cutting item's first icon,
    /// so GrapeItems.Cuttings must already hold this variety.
    /// </summary>
    private static CustomPiece CreatePlantPiece(GrapeVariety v, GameObject vanillaSapling)
    {
        var root = EmptyPrefab(PlantPrefabName(v), "piece_nonsolid");
        var piece = root.AddComponent<Piece>();
        piece.m_cultivatedGroundOnly = true;
        piece.m_noInWater = true;
        // Vanilla accepts the placement only on cultivated ground, and the piece cannot be
        // rotated.
        piece.m_canRotate = false;
        piece.m_placeEffect = vanillaSapling.GetComponent<Piece>().m_placeEffect;
        root.AddComponent<PlantingPiece>().VarietyId = v.Id;

        // the visual only: a young vine with a stake
        var model = new GameObject("model");
        model.transform.SetParent(root.transform, false);
        VineVisuals.Tint(VineKit.AddSapling(model.transform, v, Vector3.zero, 0.42f), v);
        VineKit.AddStake(model.transform, new Vector3(0.14f, -0.1f, 0f), 0.75f, 0.12f);
        VineKit.AddBunches(model.transform, v, new[] { new Vector3(-0.12f, 0.45f, 0.1f) },
            Vector3.forward, 0.45f, 15f).name = "variety";

        var cutting = GrapeItems.Cuttings[v.Id].ItemDrop.m_itemData.m_shared;
        return new CustomPiece(root, true, new PieceConfig
        {
            Name = "$winemaking_planting_plant_" + v.Id,
            Description = "$winemaking_planting_plant_" + v.Id + "_desc",
            PieceTable = PieceTables.Cultivator,
            Category = PieceCategories.Misc,
            Icon = cutting.m_icons[0],
            Requirements = new[] { new RequirementConfig(v.CuttingPrefab, 1, 0, false) },
        });
    }

    private static GameObject EmptyPrefab(string name, string layer)
    {
        // The mesh renderer, mesh filter and box collider are removed at once, so only the
        // components the caller adds shape the piece. The network view is marked persistent.
        var root = PrefabManager.Instance.CreateEmptyPrefab(name, true);
        Object.DestroyImmediate(root.GetComponent<MeshRenderer>());
        Object.DestroyImmediate(root.GetComponent<MeshFilter>());
        Object.DestroyImmediate(root.GetComponent<BoxCollider>());
        root.layer = LayerMask.NameToLayer(layer);
        root.GetComponent<ZNetView>().m_persistent = true;
        return root;
    }

    // The icon is rendered with the real trellis model and two ripe vines, turned
    // towards the camera. Headless (server only): plain icon of the fence.
    private static Sprite TrellisIcon(Piece fence)
    {
        // A headless server cannot render, so it keeps the fence's icon; a null render result
        // falls back to the same icon.
        if (Visuals.IsHeadless) return fence.m_icon;
        var model = TrellisIconStage();
        var sprite = PieceIcons.Render(model, TrellisIconYaw, 35f);
        // The stage lives under a holder object, so destroying the model's parent removes the
        // whole stage.
        Object.Destroy(model.transform.parent.gameObject);
        return sprite != null ? sprite : fence.m_icon;
    }

    // The trellis stage of the icon
    internal static GameObject TrellisIconStage()
    {
        // The holder is inactive, so the stage built under it never shows in the scene. The caller
        // owns the stage and must destroy model.transform.parent.
        var holder = new GameObject("Winemaking_TrellisIconHolder");
        holder.SetActive(false);
        var model = new GameObject("Winemaking_Trellis_icon");
        model.transform.SetParent(holder.transform, false);
        BuildTrellisModel(model.transform);
        // a light vine on the left, a dark one on the right
        VineVisuals.Build(model.transform, GrapeVariety.Light, VineStage.Ripe, -1, 3, 0f);
        VineVisuals.Build(model.transform, GrapeVariety.Dark, VineStage.Ripe, 1, 6, 0f);
        return model;
    }
}

// Tags a planting piece with its vine variety.
public class PlantingPiece : MonoBehaviour
{
    public string VarietyId;
    /// <summary>
    /// The variety is looked up by Id on every read, not stored.
    /// </summary>
    internal GrapeVariety Variety => GrapeVariety.ById(VarietyId);

    // a planting piece only serves for placement; an owned instance in the world is removed
    private void Start()
    {
        var view = GetComponent<ZNetView>();
        // Only the owner of a valid network view removes the object, and it goes through ZNetScene
        // so that the networked object is destroyed, not just the local copy.
        if (view != null && view.IsValid() && view.IsOwner())
        {
            WinemakingPlugin.Log.LogWarning($"{name}: planting piece is not a world object, removing it");
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
