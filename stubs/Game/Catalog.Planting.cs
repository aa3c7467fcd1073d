// The game's vanilla prefabs that planting reads: the workbench, the vine sapling's piece, and wood
// and core wood (the wooden fence and the raspberry bush are in Catalog.WildVines.cs).
using UnityEngine;

public static partial class Catalog
{
    private static void VanillaPlanting()
    {
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material);
        Item("RoundLog", "$item_roundlog", ItemDrop.ItemData.ItemType.Material);

        GameObject bench = Prefab("piece_workbench");
        bench.AddComponent<Piece>().m_name = "$piece_workbench";
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";

        GameObject sapling = _scene.GetPrefab("VineAsh_sapling");
        if (sapling.GetComponent<Piece>() == null) sapling.AddComponent<Piece>().m_name = "$piece_sapling";
    }
}
