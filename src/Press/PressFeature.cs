/*
 * Sets up the grape press. It hands config binding to PressConfig and applies the Harmony patches
 * declared on three classes. It builds the piece by cloning the game's fermenter, stripping its
 * behaviour, child objects and wear visuals, building a new vat model with materials borrowed from
 * vanilla prefabs, and adding a one-row slot container and the PressVat component. The result is
 * registered through Jotunn as a hammer crafting piece. The vessel item is registered before the
 * piece. English and Russian texts for all the press's keys come from AddTranslations.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Press;

/// <summary>
/// Grape press: the piece, its vessel item, config, Harmony patches and translations.
/// </summary>
internal sealed class PressFeature : Feature
{
    /// <summary>
    /// Used as the name of the cloned prefab. Valheim identifies saved pieces by a hash of the
    /// prefab name, so changing it would leave existing presses unmatched.
    /// </summary>
    public const string PiecePrefabName = "Winemaking_GrapePress";

    public override int Order => 50;

    public override void BindConfig(ConfigFile config) => PressConfig.Bind(config);

    /// <summary>
    /// PatchAll(Type) applies only the Harmony attributes found on the given type, so each class
    /// holding press patches has to be listed here.
    /// </summary>
    public override void Patch(Harmony harmony)
    {
        harmony.PatchAll(typeof(PressPatches));
        harmony.PatchAll(typeof(PressInventory.Patches));
        harmony.PatchAll(typeof(PressWindow));
    }

    public override void RegisterPrefabs()
    {
        VesselItem.Register();
        RegisterPiece();
        WinemakingPlugin.Log.LogInfo($"registered grape press {PiecePrefabName} and {VesselItem.PrefabName}");
    }

    private static void RegisterPiece()
    {
        // The clone inherits the fermenter's components, including Piece, WearNTear and ZNetView.
        // The code below reads Piece and WearNTear without null checks, so the source prefab must
        // carry both.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, "fermenter");

        // The fermenter's own behaviour is removed; PressVat is added below.
        Object.DestroyImmediate(prefab.GetComponent<Fermenter>());
        // The LOD group and all fermenter children are removed before the new model is built. The
        // loop destroys children from the last index down, because DestroyImmediate removes each
        // child at once and a forward index would skip siblings.
        LODGroup lod = prefab.GetComponent<LODGroup>();
        if (lod != null) Object.DestroyImmediate(lod);

        // Strip the fermenter's child objects and its wear/break visuals.
        for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
        // These state visuals and fragment roots referred to the children just destroyed. They are
        // cleared and fragment creation is turned off, so damage and wear do not reach for missing
        // objects.
        WearNTear wnt = prefab.GetComponent<WearNTear>();
        wnt.m_new = null;
        wnt.m_worn = null;
        wnt.m_broken = null;
        wnt.m_wet = null;
        wnt.m_fragmentRoots = null;
        wnt.m_autoCreateFragments = false;

        // FindRendererMaterial returns null and logs a warning when a prefab or material is
        // absent, so either argument passed to PressModel.Build may be null.
        Material vatMaterial = FindRendererMaterial("piece_bathtub", "HotTub_mat");
        Material hoopMaterial = FindRendererMaterial("BarrelRings", "barrelplayer_mat");
        // The model is built only after the stripping loop, so its new children are not destroyed,
        // and the slot container is added after it.
        PressModel.Build(prefab, vatMaterial, hoopMaterial);
        AddSlots(prefab);

        prefab.AddComponent<PressVat>();

        Piece piece = prefab.GetComponent<Piece>();
        // A comfort value of zero means the press adds no comfort. m_noInWater forbids placing it
        // in water, and the clipping flags are reset from the fermenter's values.
        piece.m_comfort = 0;
        piece.m_groundPiece = false;
        piece.m_clipEverything = false;
        piece.m_noInWater = true;
        piece.m_noClipping = false;

        // Each RequirementConfig is item, amount, amount per upgrade level and recover: 20
        // FineWood, 10 RoundLog and 10 BronzeNails, all returned on dismantling. Building needs a
        // workbench in range.
        PieceConfig config = new PieceConfig
        {
            Name = "$winemaking_press_piece",
            Description = "$winemaking_press_piece_desc",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Crafting,
            Usage = new[] { PieceUsages.Crafting },
            CraftingStation = CraftingStations.Workbench,
            Requirements = new[]
            {
                new RequirementConfig("FineWood", 20, 0, true),
                new RequirementConfig("RoundLog", 10, 0, true),
                new RequirementConfig("BronzeNails", 10, 0, true),
            },
        };
        // The icon is rendered from the finished prefab only when graphics are available. A
        // headless server skips rendering and registers the piece without an icon.
        if (!Visuals.IsHeadless) config.Icon = PressIcon.Render(prefab, 35f);
        // The false argument tells Jotunn not to resolve mock references on this prefab; it is
        // built from real vanilla objects.
        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
    }

    /// <summary>
    /// Slots live on a child object holding a Container that is PressRules.Slots cells wide and one
    /// row high.
    /// </summary>
    private static void AddSlots(GameObject prefab)
    {
        GameObject slotsGo = new GameObject("slots");
        // Passing false to SetParent keeps the child's local position at the origin instead of
        // preserving a world position.
        slotsGo.transform.SetParent(prefab.transform, false);
        Container container = slotsGo.AddComponent<Container>();
        container.m_name = "$winemaking_press_slots";
        container.m_width = PressRules.Slots;
        container.m_height = 1;
        // Anyone may open the slots, and ward (guard stone) checks are skipped.
        container.m_privacy = Container.PrivacySetting.Public;
        container.m_checkGuardStone = false;
        // The child has no ZNetView of its own, so the container is pointed at the piece's
        // ZNetView and uses the piece's network object.
        container.m_rootObjectOverride = prefab.GetComponent<ZNetView>();
        // Reuse the wooden chest's background.
        GameObject chestPrefab = PrefabManager.Cache.GetPrefab<GameObject>("piece_chest_wood");
        // If the chest prefab or its Container is missing, m_bkg keeps its default and the window
        // simply lacks that background.
        if (chestPrefab != null && chestPrefab.GetComponent<Container>() is Container chestContainer)
            container.m_bkg = chestContainer.m_bkg;
    }

    /// <summary>
    /// Searches all renderers of the prefab, including inactive ones, and returns the first shared
    /// material whose name matches exactly.
    /// </summary>
    private static Material? FindRendererMaterial(string prefab, string name)
    {
        GameObject? source = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
        if (source != null)
            foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && material.name == name) return material;
        WinemakingPlugin.Log.LogWarning($"press: material {name} not found on {prefab}");
        return null;
    }

    /// <summary>
    /// Keys are stored without the leading "$" that the piece config and item texts use. Both
    /// dictionaries carry the same keys in the same order. Placeholders $1, $2 and so on are filled
    /// with arguments where each text is shown.
    /// </summary>
    public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
    {
        en["winemaking_press_piece"] = "Grape press";
        en["winemaking_press_piece_desc"] = "A wide wooden vat to tread grapes and berries into raw must. Several people work faster than one.";
        en["winemaking_press_vessel"] = "Vessel of raw must";
        en["winemaking_press_vessel_desc"] = "Freshly pressed, unfermented must. Keep it for the next steps of winemaking.";
        en["winemaking_press_state_empty"] = "Empty";
        en["winemaking_press_state_loading"] = "Loading";
        en["winemaking_press_state_done"] = "Raw must is ready";
        en["winemaking_press_fruits"] = "Fruits: $1 / $2";
        // The batch sizes 12, 24 and 36 are written into several texts as literals. They must stay
        // in step with the switch in PressConfig.WorkFor and PortionsFor, which accepts only those
        // counts.
        en["winemaking_press_startat"] = "Pressing starts at exactly 12, 24 or 36 fruits";
        en["winemaking_press_canstart"] = "Ready to start: $1 portions of raw must";
        en["winemaking_press_portions"] = "Raw must: $1 portions";
        en["winemaking_press_progress"] = "Pressing: $1% (work $2 / $3)";
        en["winemaking_press_howto"] = "Run and jump inside the vat, barefoot";
        en["winemaking_press_open"] = "Open";
        en["winemaking_press_useitem"] = "Put one fruit or additive from the hotbar";
        en["winemaking_press_noremove"] = "Can't be dismantled until empty";
        en["winemaking_press_hud"] = "Pressing $1%   ·   your effort +$2/s";
        en["winemaking_press_barefoot"] = "Take off your leg armor — grapes are pressed barefoot";
        en["winemaking_press_btn_start"] = "Start pressing";
        en["winemaking_press_msg_added"] = "Added $1 × $2 ($3 / $4)";
        en["winemaking_press_msg_full"] = "The vat is full (36 fruits)";
        en["winemaking_press_msg_locked"] = "The batch is locked while pressing";
        en["winemaking_press_msg_notfruit"] = "This can't be pressed";
        en["winemaking_press_msg_startneeds"] = "Pressing needs exactly 12, 24 or 36 fruits (now $1)";
        en["winemaking_press_msg_started"] = "Pressing started: $1 portions of raw must. Run and jump inside!";
        en["winemaking_press_msg_already"] = "Pressing is already under way";
        en["winemaking_press_msg_takefirst"] = "Take the finished vessel first";
        en["winemaking_press_msg_inuse"] = "Someone else is using the press";
        en["winemaking_press_msg_noresponse"] = "The press did not respond, try again";
        en["winemaking_press_msg_notready"] = "The press is not ready, try again";
        en["winemaking_press_msg_toofar"] = "Too far from the press";
        en["winemaking_press_msg_baddata"] = "The batch data is damaged; it stays in the vat (see the log)";
        en["winemaking_press_slots"] = "Grape press";
        en["winemaking_press_title"] = "Grape press · $1/$2";
        en["winemaking_press_start_ready"] = "Start pressing · $1 portions";
        en["winemaking_press_start_needs"] = "Needs 12, 24 or 36 fruits (now $1)";
        en["winemaking_press_start_foreign"] = "Remove: $1";
        en["winemaking_press_start_done"] = "Raw must is ready — take the vessel";
        en["winemaking_press_foreign"] = "Remove what can't be pressed: $1";
        en["winemaking_press_tt_portions"] = "Portions of raw must";
        en["winemaking_press_tt_contents"] = "Pressed from";
        en["winemaking_press_tt_invalid"] = "Unreadable batch data — the vessel is kept unchanged for recovery";
        en["winemaking_press_tt_additives"] = "Additives";
        en["winemaking_press_additives"] = "Additives: $1";
        en["winemaking_press_msg_addadded"] = "Added $1 × $2 (additives: $3)";
        // The figures in this and the additive texts below are literals: six additives for 36
        // fruits matches the one-per-six-fruits rule stated in winemaking_press_start_addcount.
        en["winemaking_press_msg_addfull"] = "That's 6 additives already — enough for 36 fruits";
        en["winemaking_press_msg_addkinds"] = "No more than two kinds of additives";
        en["winemaking_press_start_addcount"] = "Needs $1 additives — one per 6 fruits (now $2)";
        en["winemaking_press_start_addhalves"] = "Two kinds of additives go in equal parts";

        ru["winemaking_press_piece"] = "Давильня для винограда";
        ru["winemaking_press_piece_desc"] = "Широкий деревянный чан: выдавите в нём виноград и ягоды в сырое сусло. Вместе работа идёт быстрее.";
        ru["winemaking_press_vessel"] = "Сосуд с сырым суслом";
        ru["winemaking_press_vessel_desc"] = "Свежевыжатое, ещё не бродившее сусло. Пригодится на следующих этапах виноделия.";
        ru["winemaking_press_state_empty"] = "Пусто";
        ru["winemaking_press_state_loading"] = "Загрузка";
        ru["winemaking_press_state_done"] = "Сусло готово";
        ru["winemaking_press_fruits"] = "Плодов: $1 / $2";
        ru["winemaking_press_startat"] = "Выжимка начинается ровно при 12, 24 или 36 плодах";
        ru["winemaking_press_canstart"] = "Можно начинать: $1 порц. сырого сусла";
        ru["winemaking_press_portions"] = "Сырого сусла: $1 порц.";
        ru["winemaking_press_progress"] = "Выжимка: $1% (работа $2 / $3)";
        ru["winemaking_press_howto"] = "Бегайте и прыгайте в чане босиком";
        ru["winemaking_press_open"] = "Открыть";
        ru["winemaking_press_useitem"] = "Положить с панели один плод или добавку";
        ru["winemaking_press_noremove"] = "Нельзя разобрать, пока чан не пуст";
        ru["winemaking_press_hud"] = "Выжимка $1%   ·   ваш вклад +$2/с";
        ru["winemaking_press_barefoot"] = "Снимите броню ног — виноград давят босиком";
        ru["winemaking_press_btn_start"] = "Начать выжимку";
        ru["winemaking_press_msg_added"] = "Добавлено: $1 × $2 ($3 / $4)";
        ru["winemaking_press_msg_full"] = "Чан полон (36 плодов)";
        ru["winemaking_press_msg_locked"] = "Во время выжимки партию менять нельзя";
        ru["winemaking_press_msg_notfruit"] = "Это нельзя давить";
        ru["winemaking_press_msg_startneeds"] = "Для выжимки нужно ровно 12, 24 или 36 плодов (сейчас $1)";
        ru["winemaking_press_msg_started"] = "Выжимка началась: $1 порц. сырого сусла. Бегайте и прыгайте в чане!";
        ru["winemaking_press_msg_already"] = "Выжимка уже идёт";
        ru["winemaking_press_msg_takefirst"] = "Сначала заберите готовый сосуд";
        ru["winemaking_press_msg_inuse"] = "Давильней уже пользуется другой игрок";
        ru["winemaking_press_msg_noresponse"] = "Давильня не ответила, попробуйте ещё раз";
        ru["winemaking_press_msg_notready"] = "Давильня не готова, попробуйте ещё раз";
        ru["winemaking_press_msg_toofar"] = "Слишком далеко от давильни";
        ru["winemaking_press_msg_baddata"] = "Данные партии повреждены; она остаётся в чане (подробности в логе)";
        ru["winemaking_press_slots"] = "Давильня";
        ru["winemaking_press_title"] = "Давильня · $1/$2";
        ru["winemaking_press_start_ready"] = "Начать выжимку · $1 порц.";
        ru["winemaking_press_start_needs"] = "Нужно 12, 24 или 36 плодов (сейчас $1)";
        ru["winemaking_press_start_foreign"] = "Уберите: $1";
        ru["winemaking_press_start_done"] = "Сусло готово — заберите сосуд";
        ru["winemaking_press_foreign"] = "Уберите то, что нельзя давить: $1";
        ru["winemaking_press_tt_portions"] = "Порций сырого сусла";
        ru["winemaking_press_tt_contents"] = "Выжато из";
        ru["winemaking_press_tt_invalid"] = "Данные партии не читаются — сосуд сохранён без изменений для восстановления";
        ru["winemaking_press_tt_additives"] = "Добавки";
        ru["winemaking_press_additives"] = "Добавок: $1";
        ru["winemaking_press_msg_addadded"] = "Добавлено: $1 × $2 (добавок: $3)";
        ru["winemaking_press_msg_addfull"] = "Добавок уже 6 — хватит и на 36 плодов";
        ru["winemaking_press_msg_addkinds"] = "Не больше двух видов добавок";
        ru["winemaking_press_start_addcount"] = "Добавок нужно $1 — по одной на 6 плодов (сейчас $2)";
        ru["winemaking_press_start_addhalves"] = "Двух добавок — поровну";
    }
}
