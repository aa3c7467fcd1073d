// Stand-in for the game's building parts the wine barrels use: the Hoverable and Interactable
// interfaces, WearNTear (a destroyed piece raises m_onDestroyed and goes), the vanilla Fermenter
// component, and PrivateArea (a ward refuses access to players it does not know).
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots;
    public bool m_autoCreateFragments = true;
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The piece breaks: its owner raises m_onDestroyed, then the piece leaves the world.</summary>
    public void Destroy()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Fermenter : MonoBehaviour { }

public partial class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled");
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set("enabled", enabled);
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool HaveLocalAccess() => m_piece != null && m_piece.IsCreator();

    /// <summary>False where an enabled ward covers the point and the local player has no access to it.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }
}
