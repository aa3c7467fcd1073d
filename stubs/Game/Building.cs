// Stand-in for the game's building pieces: the Hoverable/Interactable interfaces the player's
// hover and use keys reach, WearNTear (a piece's wear visuals and its destruction, which tells
// m_onDestroyed and removes the piece from the world), and the Fermenter component.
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
    public Action m_onDestroyed;

    /// <summary>The piece breaks: m_onDestroyed is told, then the piece leaves the world.</summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Fermenter : MonoBehaviour
{
}
