// Stand-in for the game's characters and status effects: StatusEffect/SE_Stats/SE_Poison, SEMan
// (really adds, updates, levels and removes status effects), HitData with damage types and
// resistances, Skills, Character (dying: its death listeners told, it leaves the world), Humanoid and
// Player (foods, custom data, messages).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4 }
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public float m_ttl;
    public EffectList m_startEffects = new();
    public EffectList m_stopEffects = new();
    public float m_cooldown;
    public string m_activationAnimation = "";
    [NonSerialized] public bool m_hidden;
    [NonSerialized] public float m_time;
    [NonSerialized] public Character m_character;
    [NonSerialized] private int m_nameHash;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : (m_nameHash = name.GetStableHashCode());
    public StatusEffect Clone()
    {
        var c = Instantiate(this);
        c.name = name;
        return c;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character)
    {
        m_character = character;
        // This stub only stores the character and shows the start message; in Valheim, Setup also
        // triggers m_startEffects.
        if (!string.IsNullOrEmpty(m_startMessage) && character is Player p) p.Message(m_startMessageType, m_startMessage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual bool CanAdd(Character character) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Stop()
    {
        // Only the stop message is shown here; Valheim's Stop also triggers m_stopEffects.
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character is Player p) p.Message(m_stopMessageType, m_stopMessage);
    }

    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? GetTimeString(m_ttl - m_time) : "";
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int m = Mathf.FloorToInt(time / 60f), s = Mathf.FloorToInt(time % 60f);
        return m > 0 || alwaysShowMinutes ? $"{m}:{s:00}" : s + (sufix ? "s" : "");
    }
    public bool IsCategory(string cat) => m_category == cat;

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyStagger(ref float staggerMultiplier) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_staggerModifier;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new();

    public override void ModifyHealthRegen(ref float r) => r *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float r) => r *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float r) => r *= m_eitrRegenMultiplier;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyStagger(ref float s) => s += m_staggerModifier;
    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill != Skills.SkillType.None && (m_raiseSkill == Skills.SkillType.All || m_raiseSkill == skill)) value += m_raiseSkillModifier;
    }
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill)) level += m_skillLevelModifier;
        if (m_skillLevel2 != Skills.SkillType.None && (m_skillLevel2 == Skills.SkillType.All || m_skillLevel2 == skill)) level += m_skillLevelModifier2;
    }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

/// <summary>Poison: the damage it is given is dealt in ticks of m_damageInterval over a time that
/// grows with the damage (m_baseTTL + m_TTLPerDamage × damage^m_TTLPower).</summary>
public partial class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamagePlayer = 5f;
    public float m_TTLPerDamage = 1f;
    public float m_TTLPower = 0.5f;
    [NonSerialized] public float m_damageLeft;
    [NonSerialized] public float m_damagePerHit;
    private float m_timer;

    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        float per = m_character != null && m_character.IsPlayer() ? m_TTLPerDamagePlayer : m_TTLPerDamage;
        m_ttl = m_baseTTL + Mathf.Pow(damage * per, m_TTLPower);
        int ticks = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        m_damagePerHit = damage / ticks;
        m_time = 0f;
        m_timer = 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_damageLeft <= 0f) return;
        m_timer = m_damageInterval;
        float hit = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit;
        m_character.ApplyDotDamage(hit);
    }
}

public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int hash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == hash);
    public bool HaveStatusEffect(int hash) => GetStatusEffect(hash) != null;
    public bool HaveStatusEffectCategory(string cat) => m_statusEffects.Any(s => s.m_category.Length > 0 && s.m_category == cat);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        StatusEffect template = ObjectDB.instance?.GetStatusEffect(nameHash);
        return template == null ? null : AddStatusEffect(template, resetTime, itemLevel, skillLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) { have.ResetTime(); have.SetLevel(itemLevel, skillLevel); }
            return null;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false) { foreach (StatusEffect se in m_statusEffects.ToList()) RemoveStatusEffect(se, quiet); }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void ModifyHealthRegen(ref float r) { foreach (StatusEffect s in m_statusEffects) s.ModifyHealthRegen(ref r); }
    public void ModifyStaminaRegen(ref float r) { foreach (StatusEffect s in m_statusEffects) s.ModifyStaminaRegen(ref r); }
    public void ModifyEitrRegen(ref float r) { foreach (StatusEffect s in m_statusEffects) s.ModifyEitrRegen(ref r); }
    public void ModifyMaxCarryWeight(float b, ref float l) { foreach (StatusEffect s in m_statusEffects) s.ModifyMaxCarryWeight(b, ref l); }
    public void ModifySpeed(float b, ref float sp, Character c, Vector3 dir) { foreach (StatusEffect s in m_statusEffects) s.ModifySpeed(b, ref sp, c, dir); }
    public void ModifyRaiseSkill(Skills.SkillType k, ref float v) { foreach (StatusEffect s in m_statusEffects) s.ModifyRaiseSkill(k, ref v); }
    public void ModifySkillLevel(Skills.SkillType k, ref float v) { foreach (StatusEffect s in m_statusEffects) s.ModifySkillLevel(k, ref v); }
    public void ModifyStagger(ref float v) { foreach (StatusEffect s in m_statusEffects) s.ModifyStagger(ref v); }
    public void ModifyDamageMods(ref HitData.DamageModifiers m) { foreach (StatusEffect s in m_statusEffects) s.ModifyDamageMods(ref m); }
}

public partial class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float m)
        {
            m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m;
            m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType t) => t switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce, DamageType.Chop => m_chop,
            DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire, DamageType.Frost => m_frost,
            DamageType.Lightning => m_lightning, DamageType.Poison => m_poison, _ => m_spirit,
        };

        public void Apply(List<DamageModPair> mods)
        {
            foreach (DamageModPair p in mods)
            {
                // Each pair overrides the stored modifier outright in this stub, whereas Valheim
                // replaces a modifier only when the new one is the stronger, so a weaker pair
                // cannot undo a resistance there.
                switch (p.m_type)
                {
                    case DamageType.Blunt: m_blunt = p.m_modifier; break;
                    case DamageType.Slash: m_slash = p.m_modifier; break;
                    case DamageType.Pierce: m_pierce = p.m_modifier; break;
                    case DamageType.Chop: m_chop = p.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = p.m_modifier; break;
                    case DamageType.Fire: m_fire = p.m_modifier; break;
                    case DamageType.Frost: m_frost = p.m_modifier; break;
                    case DamageType.Lightning: m_lightning = p.m_modifier; break;
                    case DamageType.Poison: m_poison = p.m_modifier; break;
                    case DamageType.Spirit: m_spirit = p.m_modifier; break;
                }
            }
        }

        public static float Factor(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
            DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
            DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f, _ => 1f,
        };
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public float m_healthReturn;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        ZNetView v = ZNetScene.instance.FindInstance(m_attacker);
        return v != null ? v.GetComponent<Character>() : null;
    }
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999,
    }

    private readonly Dictionary<SkillType, float> m_levels = new();
    private readonly Dictionary<SkillType, float> m_accumulator = new();
    /// <summary>The learnt level with the status effects' skill modifiers.</summary>
    public float GetSkillLevel(SkillType t)
    {
        float level = Learnt(t);
        GetComponent<Character>()?.GetSEMan()?.ModifySkillLevel(t, ref level);
        return level;
    }
    private float Learnt(SkillType t) => m_levels.TryGetValue(t, out float l) ? l : 0f;
    public float GetSkillFactor(SkillType t) => GetSkillLevel(t) / 100f;
    public void SetSkillLevel(SkillType t, float level) => m_levels[t] = Mathf.Clamp(level, 0f, 100f);
    public float GetAccumulator(SkillType t) => m_accumulator.TryGetValue(t, out float a) ? a : 0f;

    public void RaiseSkill(SkillType t, float factor)
    {
        m_accumulator[t] = GetAccumulator(t) + factor;
        // Every level costs exactly one accumulator point in this stub; in Valheim the amount
        // needed for the next level grows with the current level.
        while (GetAccumulator(t) >= 1f && Learnt(t) < 100f)
        {
            m_accumulator[t] -= 1f;
            SetSkillLevel(t, Learnt(t) + 1f);
        }
    }
}

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    public static readonly List<Character> s_characters = new();
    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 25f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_staggerDamageFactor;
    public EffectList m_hitEffects = new();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] protected bool m_tamed;
    [NonSerialized] public float m_lastCombatTimer = 999f;
    private int m_level = 1;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth());
            // The RPC_Damage handler registered here does nothing; in Valheim the registered
            // handler applies the incoming hit.
            m_nview.Register<HitData>("RPC_Damage", (_, _) => { });
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_seman.Update(Time.deltaTime);
        m_lastCombatTimer += Time.deltaTime;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public SEMan GetSEMan() => m_seman;
    public ZNetView GetNetView() => m_nview;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public virtual bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    public virtual float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public virtual bool IsDead() => false;
    public bool InInterior() => transform.position.y > 3000f;
    public virtual bool IsSwimming() => false;
    public virtual bool IsOnGround() => true;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsCrouching() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsSitting() => false;
    public virtual bool IsAttached() => false;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    /// <summary>
    /// Always zero here; Valheim returns the character's rigidbody velocity.
    /// </summary>
    public Vector3 GetVelocity() => Vector3.zero;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    /// <summary>
    /// A fixed 0.5 here; Valheim takes the radius from the character's collider.
    /// </summary>
    public float GetRadius() => 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
        if (health <= 0f) OnDeath();
    }

    [NonSerialized] public Action m_onDeath;

    /// <summary>Dead: those listening are told (its drops fall), and it leaves the world.</summary>
    protected virtual void OnDeath()
    {
        m_onDeath?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored in this stub; Valheim shows the healed amount as floating text when
        // it is true.
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public void UseHealth(float hp) => SetHealth(GetHealth() - hp);

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    /// <summary>A hit on this character, sent to its owner (RPC_Damage).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(ZDOMan.GetSessionID(), hit);

    /// <summary>The hit's damage, resistances already applied, taken from health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // showDamageText, triggerEffects and mod are ignored in this stub, and no damage text or
        // hit effects appear; in Valheim these control the damage number shown and whether hit
        // effects play.
        if (IsDead()) return;
        float direct = hit.GetTotalDamage();
        m_lastCombatTimer = 0f;
        if (direct > 0f) SetHealth(GetHealth() - direct);
        OnDamaged(hit);
    }

    protected virtual void OnDamaged(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPoisonDamage(float damage)
    {
        if (!m_nview.IsOwner() || damage <= 0f) return;
        var se = (SE_Poison)(m_seman.GetStatusEffect(SEMan.s_statusEffectPoison) ?? m_seman.AddStatusEffect(SEMan.s_statusEffectPoison));
        se?.AddDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFireDamage(float damage)
    {
        if (!m_nview.IsOwner() || damage <= 0f) return;
        var se = (SE_Poison)(m_seman.GetStatusEffect(SEMan.s_statusEffectBurning) ?? m_seman.AddStatusEffect(SEMan.s_statusEffectBurning));
        se?.AddDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSpiritDamage(float damage)
    {
        if (!m_nview.IsOwner() || damage <= 0f) return;
        var se = (SE_Poison)(m_seman.GetStatusEffect(SEMan.s_statusEffectSpirit) ?? m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit));
        se?.AddDamage(damage);
    }

    /// <summary>Damage over time: taken from health, no resistances (they were applied on the hit).</summary>
    public void ApplyDotDamage(float damage) => SetHealth(GetHealth() - damage);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public float GetMaxCarryWeightBonus(float baseLimit)
    {
        float limit = baseLimit;
        m_seman.ModifyMaxCarryWeight(baseLimit, ref limit);
        return limit;
    }
    public float GetSpeed(float baseSpeed)
    {
        float speed = baseSpeed;
        m_seman.ModifySpeed(baseSpeed, ref speed, this, Vector3.forward);
        return speed;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
}
