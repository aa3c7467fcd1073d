// Stand-in for the game's building parts the wine barrels read: WearNTear's wear visuals and the
// vanilla Fermenter component (WearNTear itself and PrivateArea are in Planting.cs).
using UnityEngine;

public partial class WearNTear
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots;
}

public partial class Fermenter : MonoBehaviour { }
