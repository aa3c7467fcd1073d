// Stand-in for the parts of the game the grape press meets: the leg slot (the equipped leg item,
// also written to the character's ZDO for other peers), the collider last stood on (the host sets
// it, as physics would), the jump and its OnJump, the character's owner, and ClutterSystem, which
// lays grass on a grid wherever GetGroundInfo finds ground, and ZSFX, a sound effect's clips with
// its volume and pitch ranges.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    /// <summary>The collider under the feet when last on the ground (the host sets it, as physics would).</summary>
    [NonSerialized] public Collider m_lastGroundCollider;

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
}

public partial class Humanoid
{
    [NonSerialized] public ItemDrop.ItemData m_legItem;

    /// <summary>The leg slot, and its item's hash in the ZDO where other peers read it.</summary>
    private void SetLegItem(ItemDrop.ItemData item)
    {
        m_legItem = item;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_legItem, item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
    }
}

public partial class Player
{
    /// <summary>The jump key: only from the ground; the character leaves it and OnJump runs.</summary>
    public void Jump()
    {
        if (!m_onGround || IsDead()) return;
        m_onGround = false;
        OnJump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJump() { }
}

public static partial class ZDOVars
{
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; internal set; }
    public float m_grassPatchSize = 0.5f;

    /// <summary>Where grass stands (its ground points).</summary>
    public readonly List<Vector3> m_grass = new();

    private void Awake() => instance = this;

    /// <summary>Lays the grass within a radius again, on a grid, where GetGroundInfo finds ground.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
        m_grass.RemoveAll(p => Utils.DistanceXZ(p, center) <= radius);
        for (float x = -radius; x <= radius; x += m_grassPatchSize)
            for (float z = -radius; z <= radius; z += m_grassPatchSize)
            {
                if (x * x + z * z > radius * radius) continue;
                if (GetGroundInfo(center + new Vector3(x, 0f, z), out Vector3 point, out _, out _, out _)) m_grass.Add(point);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        point = new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);
        normal = Vector3.up;
        hmap = Heightmap.FindHeightmap(p);
        biome = Heightmap.FindBiome(p);
        return true;
    }
}

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}
