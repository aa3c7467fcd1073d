// Stand-in for the game's Pickable (a bush or plant, hovered and picked by hand: Interact asks the owner by RPC
// to pick; the owner drops the item and the extra drops, stores the picked state and time in the
// ZDO and hides what shows the fruit; a periodic check brings the fruit back after the respawn
// time) and its DropTable (a chance, a number of rolls, weighted entries with stack ranges).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new();
    public string m_overrideName = "";
    /// <summary>0: picked once for good.</summary>
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public bool m_defaultPicked;
    /// <summary>Chance of one more item for a picker at the top farming level.</summary>
    public float m_maxLevelBonusChance = 0.25f;
    /// <summary>Set when this instance is picked (DateTime ticks).</summary>
    public long m_pickedTime;
    private bool m_picked;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked));
        if (m_respawnTimeMinutes > 0f) InvokeRepeating(nameof(UpdateRespawn), UnityEngine.Random.Range(1f, 5f), 60f);
    }

    public bool GetPicked() => m_picked;

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName
        : m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_picked ? ""
        : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || m_picked) return false;
        var skills = character.GetComponent<Skills>();
        float level = skills != null ? skills.GetSkillFactor(Skills.SkillType.Farming) : 0f;
        m_nview.InvokeRPC("RPC_Pick", UnityEngine.Random.value < m_maxLevelBonusChance * level ? 1 : 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        Drop(m_itemPrefab, m_amount + bonus);
        foreach (GameObject extra in m_extraDrops.GetDropList()) Drop(extra, 1);
        m_pickedTime = ZNet.instance.GetTime().Ticks;
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, m_pickedTime);
        m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetPicked", true);
    }

    private void Drop(GameObject prefab, int amount)
    {
        if (prefab == null || amount <= 0) return;
        ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, amount, transform.position + Vector3.up * m_spawnOffset, Quaternion.identity);
    }

    private void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
    }

    /// <summary>The owner's periodic check: fruit comes back once the respawn time has passed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRespawn()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && m_picked && ShouldRespawn())
            m_nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetPicked", false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldRespawn() =>
        (ZNet.instance.GetTime() - new DateTime(m_pickedTime)).TotalMinutes > m_respawnTimeMinutes;
}

[Serializable]
public partial class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>One roll of the table: its chance, then m_dropMin..m_dropMax weighted picks, each
    /// giving a stack in its range (one entry in the list per item).</summary>
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        float total = m_drops.Sum(d => d.m_weight);
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        int rolls = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls; i++)
        {
            float pick = UnityEngine.Random.Range(0f, total);
            DropData d = m_drops.FirstOrDefault(x => (pick -= x.m_weight) <= 0f, m_drops[^1]);
            list.AddRange(Enumerable.Repeat(d.m_item, UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1)));
        }
        return list;
    }
}
