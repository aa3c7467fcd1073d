// Stand-in members of the game's classes that the special wines' traits act on: a hit scaled by
// the target's resistances, the stagger a hit builds up, and the player getting wet in water.
using System;
using UnityEngine;

public partial class HitData
{
    /// <summary>Scales each damage type by the modifier the target has for it.</summary>
    public void ApplyResistance(DamageModifiers modifiers)
    {
        float F(DamageType t) => DamageModifiers.Factor(modifiers.GetModifier(t));
        m_damage.m_blunt *= F(DamageType.Blunt); m_damage.m_slash *= F(DamageType.Slash); m_damage.m_pierce *= F(DamageType.Pierce);
        m_damage.m_chop *= F(DamageType.Chop); m_damage.m_pickaxe *= F(DamageType.Pickaxe); m_damage.m_fire *= F(DamageType.Fire);
        m_damage.m_frost *= F(DamageType.Frost); m_damage.m_lightning *= F(DamageType.Lightning);
        m_damage.m_poison *= F(DamageType.Poison); m_damage.m_spirit *= F(DamageType.Spirit);
    }
}

public partial class Character
{
    /// <summary>The stagger built up by hits, after the status effects' stagger modifiers.</summary>
    [NonSerialized] public float m_staggerDamage;

    public void AddStaggerDamage(float damage)
    {
        float multiplier = 1f;
        m_seman.ModifyStagger(ref multiplier);
        m_staggerDamage += damage * multiplier;
    }
}

public partial class Player
{
    /// <summary>In water the player gets the Wet status (added by its hash, as the game does).</summary>
    public void UpdateEnvStatusEffects(float dt)
    {
        if (IsSwimming()) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
    }
}
