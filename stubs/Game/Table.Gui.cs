// Stand-in for the inventory window's recipe texts (whose fonts the winemaker's book borrows); the
// item tooltips and the grid that sets them are in Gui.Wine.cs, the window itself in Containers.cs.
using TMPro;
using UnityEngine;

public partial class InventoryGui
{
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;

    private TMP_Text RecipeText(string name, string font)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = new TMP_FontAsset { name = font };
        return text;
    }
}
