// Stand-in for the game's CharacterDrop: a creature's drop table, rolled when it dies and dropped
// where it died (DropItems also drops a removed piece's resources).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new();
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    /// <summary>The character died: its drops fall where it is.</summary>
    public void OnDeath() => DropItems(GenerateDropList(), m_character.GetCenterPoint(), 0.5f);

    /// <summary>One object a unit, each made anew in the world, scattered within dropArea.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(drop.Key, centerPos + UnityEngine.Random.insideUnitSphere * dropArea, Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null) ItemDrop.OnCreateNew(item);
            }
    }

    /// <summary>The drops of one death: each entry rolls its chance, then its amount.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }
}
