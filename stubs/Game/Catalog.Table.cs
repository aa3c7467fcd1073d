// The vanilla prefabs the winemaker's table and its lore read (the wooden table, the cost items,
// location chests; the tankard, the mead base and the ward are in Catalog.Wine.cs, wood in
// Catalog.Planting.cs, the built chest in Catalog.Press.cs), and the game's windows in the scene
// (menu, chat, console) and its UI event system.
using UnityEngine;

public static partial class Catalog
{
    private static void VanillaTable()
    {
        foreach (string name in new[] { "DeerHide", "Feathers" })
            Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material);

        GameObject table = Prefab("piece_table");
        var piece = table.AddComponent<Piece>();
        piece.m_name = "$piece_table";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_comfort = 1;
        piece.m_comfortGroup = Piece.ComfortGroup.Table;
        Visual(table, "New/top", new Vector3(2f, 0.1f, 1f), "wood_table_mat").transform.localPosition = new Vector3(0f, 0.85f, 0f);

        foreach (string name in new[] { "TreasureChest_meadows", "TreasureChest_blackforest" })
        {
            var chest = Prefab(name).AddComponent<Container>();
            chest.m_name = "$piece_chesttreasure";
            chest.m_width = 4;
            chest.m_height = 2;
        }

        // The game's windows, in its scene.
        Host.Main.AddComponent<Menu>();
        Host.Main.AddComponent<Chat>();
        Host.Main.AddComponent<Console>();
        Host.Main.AddComponent<UnityEngine.EventSystems.EventSystem>();
    }
}
