// Stand-in for the game's building pieces: the Hoverable/Interactable interfaces the player's
// hover and use keys reach, WearNTear (a piece's health, its wear visuals, and its destruction,
// which tells m_onDestroyed and removes the piece from the world), and the Fermenter component.
using System;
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
    public float m_health = 100f;
    public Action m_onDestroyed;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>A hit on the piece (the owner applies it): at no health left the piece is destroyed.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy();
    }

    /// <summary>The piece breaks: m_onDestroyed is told, then the piece leaves the world.</summary>
    public void Destroy()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Fermenter : MonoBehaviour
{
}
