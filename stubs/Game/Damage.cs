// Stand-in members of the game's classes that the wine barrels and wine effects use: whether a
// character is targeted, the hit path through RPC_Damage, and the world's time skip (sleeping).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    /// <summary>Set while a creature has this character as its target.</summary>
    [System.NonSerialized] public bool m_targeted;

    public bool IsTargeted() => m_targeted;

    /// <summary>A hit arriving at the character's owner: resistances scale each type, physical
    /// damage staggers, poison, fire and spirit leave the hit and go on as damage over time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        hit.ApplyResistance(GetDamageModifiers());
        HitData.DamageTypes d = hit.m_damage;
        hit.m_damage.m_poison = hit.m_damage.m_fire = hit.m_damage.m_spirit = 0f;
        AddStaggerDamage((d.m_blunt + d.m_slash + d.m_pierce) * hit.m_staggerMultiplier);
        ApplyDamage(hit, true, true);
        AddPoisonDamage(d.m_poison);
        AddFireDamage(d.m_fire);
        AddSpiritDamage(d.m_spirit);
    }
}

public partial class EnvMan
{
    /// <summary>Set while the world skips time (everyone sleeping).</summary>
    public bool m_skipTime;
    public bool IsTimeSkipping() => m_skipTime;
}
