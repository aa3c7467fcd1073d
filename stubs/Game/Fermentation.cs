// Stand-in members of the game's classes that the wine barrels and wine effects use: a
// character's owner and whether it is targeted, the hit path through RPC_Damage, placing an item
// at a grid position, and the world's time skip (sleeping).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    /// <summary>Set while a creature has this character as its target.</summary>
    [System.NonSerialized] public bool m_targeted;

    public bool IsTargeted() => m_targeted;

    /// <summary>A hit arriving at the character's owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ApplyDamage(hit, true, true);
    }
}

public partial class EnvMan
{
    /// <summary>Set while the world skips time (everyone sleeping).</summary>
    public bool m_skipTime;
    public bool IsTimeSkipping() => m_skipTime;
}
