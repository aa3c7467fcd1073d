// Stand-in for the game's GUI parts the lore items and the book read: the item tooltip a grid
// slot sets, the inventory grid that sets it, and the inventory window's recipe texts (whose fonts
// the book borrows).
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = anchorOffset;
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public RectTransform m_tooltipAnchor;

    /// <summary>A slot's tooltip: the item's name over its tooltip text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) =>
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
}

public partial class InventoryGui
{
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
}
