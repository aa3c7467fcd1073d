// The game's vanilla prefabs that planting reads: the wooden fence (icon, place effect, wear), the
// raspberry bush (pick effect), the workbench, the vine sapling's piece, and wood and core wood.
using UnityEngine;

public static partial class Catalog
{
    private static void VanillaPlanting()
    {
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material);
        Item("RoundLog", "$item_roundlog", ItemDrop.ItemData.ItemType.Material);

        GameObject fence = Prefab("wood_fence");
        var piece = fence.AddComponent<Piece>();
        piece.m_name = "$piece_woodfence";
        piece.m_icon = Sprite.Create(new Texture2D(64, 64) { name = "wood_fence" }, new Rect(0, 0, 64, 64), Vector2.zero);
        fence.AddComponent<WearNTear>();

        Prefab("RaspberryBush").AddComponent<Pickable>();

        GameObject bench = Prefab("piece_workbench");
        bench.AddComponent<Piece>().m_name = "$piece_workbench";
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";

        GameObject sapling = _scene.GetPrefab("VineAsh_sapling");
        if (sapling.GetComponent<Piece>() == null) sapling.AddComponent<Piece>().m_name = "$piece_sapling";
    }
}
