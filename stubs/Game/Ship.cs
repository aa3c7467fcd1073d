// Stand-in for the game's ship and its helm (ShipControlls): the players aboard (those standing in
// its onboard trigger box, as Unity's trigger events would tell it), the sail state set from the
// helm (Forward/Backward step the speed), and each physics step on the ship's owner the sail force
// from the wind (GetSailForce) or the oars' force pushed into its Rigidbody. Its mast, sail cloth,
// unfurled sail position and helm attach point are the prefab's (the ship group of Catalog.cs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    public enum Speed { Back, Stop, Slow, Half, Full }

    public GameObject m_mastObject;
    public MagicaCloth2.MagicaCloth m_sailCloth;
    public Transform m_sailUnfurledPosition;
    public ShipControlls m_shipControlls;
    public BoxCollider m_onboardTrigger;
    /// <summary>Rowing force, forward or back (per second).</summary>
    public float m_backwardForce = 50f;
    /// <summary>The sail's pull per unit of wind at full sail (per second).</summary>
    public float m_sailForceFactor = 200f;
    public Speed m_speed = Speed.Stop;

    [NonSerialized] public List<Player> m_players = new();
    private Rigidbody m_body;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public bool IsSailUp() => m_speed == Speed.Half || m_speed == Speed.Full;

    public void Forward() { if (m_speed < Speed.Full) m_speed++; }
    public void Backward() { if (m_speed > Speed.Back) m_speed--; }

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateOnboard();
        if (!m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        float sailSize = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        if (sailSize > 0f)
            m_body.AddForceAtPosition(GetSailForce(sailSize, dt), m_mastObject.transform.position, ForceMode.VelocityChange);
        else if (m_speed == Speed.Slow || m_speed == Speed.Back)
            m_body.AddForce(transform.forward * ((m_speed == Speed.Back ? -1f : 1f) * m_backwardForce * dt), ForceMode.VelocityChange);
    }

    /// <summary>The wind's push on the sail over one step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt) =>
        EnvMan.instance.GetWindDir() * (EnvMan.instance.GetWindIntensity() * m_sailForceFactor * sailSize * dt);

    private void UpdateOnboard()
    {
        m_players.Clear();
        if (m_onboardTrigger == null) return;
        Transform t = m_onboardTrigger.transform;
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector3 p = t.InverseTransformPoint(player.transform.position) - m_onboardTrigger.center, h = m_onboardTrigger.size * 0.5f;
            if (Mathf.Abs(p.x) <= h.x && Mathf.Abs(p.y) <= h.y && Mathf.Abs(p.z) <= h.z) m_players.Add(player);
        }
    }
}

public partial class ShipControlls : MonoBehaviour
{
    public Ship m_ship;
    public Transform m_attachPoint;
}
