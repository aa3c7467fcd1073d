// The vanilla prefabs the winemaker's table and its lore read (the wooden table, the tankard's
// materials, the mead base, the cost items, a ward, location chests and a built chest), and the
// game's windows in the scene (inventory, menu, chat, console) and its UI event system.
using TMPro;
using UnityEngine;

public static partial class Catalog
{
    private static void VanillaTable()
    {
        foreach (string name in new[] { "Wood", "DeerHide", "Feathers" })
            Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material);

        ItemDrop tankard = Item("Tankard", "$item_tankard", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        Visual(tankard.gameObject, "attach/mug", new Vector3(0.1f, 0.15f, 0.1f), "mug_mat");
        Visual(tankard.gameObject, "attach/mead", new Vector3(0.08f, 0.12f, 0.08f), "mead_mat");

        ItemDrop mead = Item("MeadBaseHealthMinor", "$item_meadbasehealthminor", ItemDrop.ItemData.ItemType.Material, 10);
        Visual(mead.gameObject, "attach/stew", new Vector3(0.2f, 0.2f, 0.2f), "meadbase_mat");

        GameObject table = Prefab("piece_table");
        var piece = table.AddComponent<Piece>();
        piece.m_name = "$piece_table";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_comfort = 1;
        piece.m_comfortGroup = Piece.ComfortGroup.Table;
        Visual(table, "New/top", new Vector3(2f, 0.1f, 1f), "wood_table_mat").transform.localPosition = new Vector3(0f, 0.85f, 0f);

        GameObject ward = Prefab("guard_stone");
        ward.AddComponent<Piece>().m_name = "$piece_guardstone";
        ward.AddComponent<PrivateArea>();

        foreach (string name in new[] { "TreasureChest_meadows", "TreasureChest_blackforest", "piece_chest_wood" })
        {
            var chest = Prefab(name).AddComponent<Container>();
            chest.m_name = name.StartsWith("piece") ? "$piece_chestwood" : "$piece_chesttreasure";
            chest.m_width = 4;
            chest.m_height = 2;
        }

        // The game's windows, in its scene.
        var gui = Host.Main.AddComponent<InventoryGui>();
        gui.m_recipeName = GuiText("RecipeName", "GameHeadFont");
        gui.m_recipeDecription = GuiText("RecipeDescription", "GameBodyFont");
        Host.Main.AddComponent<Menu>();
        Host.Main.AddComponent<Chat>();
        Host.Main.AddComponent<Console>();
        Host.Main.AddComponent<UnityEngine.EventSystems.EventSystem>();
    }

    private static TMP_Text GuiText(string name, string font)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(Host.Main.transform, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset { name = font };
        return text;
    }
}
