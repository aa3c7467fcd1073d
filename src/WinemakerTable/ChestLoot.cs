using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Winemaking.Features.Grapes;
using Winemaking.Features.WildVines;
using Winemaking.Ui;
using Random = UnityEngine.Random;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// When someone opens one of a short list of chests, those chests may hold a paper once per chest:
/// a recipe book if the reader has not learned that wine, otherwise a note, plus a winemaking note.
/// Whatever does not fit in the chest is dropped next to it.
/// </summary>
[HarmonyPatch]
internal static class ChestLoot
{
    /// <summary>Per-chest flag that it has been rolled. Must not collide with the game's ZDO keys.</summary>
    public const string KeyRolled = "winemaking_loot_rolled";

    /// <summary>
    /// The stable hash gives the same key on every client, so all peers read the same ZDO flag.
    /// </summary>
    public static readonly int KeyRolledHash = KeyRolled.GetStableHashCode();

    private static readonly AccessTools.FieldRef<Container, ZNetView> NView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

    /// <summary>
    /// The seed is taken from a fresh Guid, so rolls differ between sessions.
    /// </summary>
    private static readonly System.Random Rng = new(Guid.NewGuid().GetHashCode());

    internal static string LastRoll = "";

    /// <summary>
    /// __state carries the in-use state from before the call into the postfix.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static void SetInUseBefore(Container __instance, out bool __state) =>
        __state = __instance.IsInUse();

    /// <summary>
    /// Rolls only when the chest goes from not in use to in use and is still in use afterwards.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static void SetInUseAfter(Container __instance, bool inUse, bool __state)
    {
        // Re-opening a chest that is already in use, or a call that did not leave the chest in
        // use, does not roll.
        if (!inUse || __state || !__instance.IsInUse()) return;
        try
        {
            OnOpened(__instance);
        }
        catch (Exception e)
        {
            // A failed roll is only logged, so the chest still opens normally.
            WinemakingPlugin.Log.LogError("chest loot: " + e);
        }
    }

    public static bool IsLootChest(ZDO zdo) =>
        zdo != null && TableConfig.ContainerHashes.Contains(zdo.GetPrefab());

    /// <summary>
    /// Rolls the loot one time per chest, by its owner. Several players can open it together,
    /// their local flags know nothing about each other, so the guard is a ZDO key rather than memory.
    /// </summary>
    internal static void OnOpened(Container container)
    {
        var nview = NView(container);
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        var player = Player.m_localPlayer;
        // Only the owner writes the ZDO. Other clients leave the chest for the owner to roll.
        if (zdo == null || player == null || !nview.IsOwner()) return;
        if (!TableConfig.LootEnabled.Value || !IsLootChest(zdo)) return;
        if (zdo.GetBool(KeyRolledHash, false)) return;

        // The flag is set before anything is created, so an exception later on still leaves the
        // chest marked as rolled.
        zdo.Set(KeyRolledHash, true);
        var pos = container.transform.position;
        // Without a world generator the biome is None, and the tier follows from that.
        var biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false)
            : Heightmap.Biome.None;
        var tier = Lore.TierOf(biome);
        var found = CraftJournal.Found(player);
        var roll = LootRoll.Roll(tier, w => Lore.Knows(player, w), found, LootSettings.FromConfig(), Rng);

        var items = new List<ItemDrop.ItemData>();
        if (roll.Wine != null)
            items.Add(roll.Recipe ? LoreItems.CreateBook(roll.Wine) : LoreItems.CreateNote(roll.Note));
        if (roll.Craft != null) items.Add(LoreItems.CreateNote(roll.Craft));

        var prefab = Utils.GetPrefabName(container.gameObject);
        LastRoll = $"{prefab} {biome} tier {tier}: " +
                   (roll.Wine != null
                       ? (roll.Recipe ? $"recipe {roll.Wine.Id}" : $"note {roll.Note.Id}") + $" ({roll.Group})"
                       : "no wine record") +
                   (roll.Craft != null ? $", craft note {roll.Craft.Id}" + (roll.CraftRepeat ? " (repeat)" : "") : "");
        WinemakingPlugin.Log.LogInfo("chest loot: " + LastRoll);

        var inventory = container.GetInventory();
        foreach (var item in items)
            if (!inventory.AddItem(item))
            {
                // Overflow drops 1 m above the chest, scattered within a 0.3 radius, so several
                // items do not stack on one point.
                ItemDrop.DropItem(item, 0, pos + Vector3.up * 1f + Random.insideUnitSphere * 0.3f,
                    Quaternion.identity);
                WinemakingPlugin.Log.LogInfo("chest loot: the chest is full, " +
                                             $"{item.m_dropPrefab?.name} is dropped next to it");
            }
    }
}
