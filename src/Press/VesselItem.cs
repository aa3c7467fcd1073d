/*
 * Defines and registers the must vessel item. It clones an existing mead base item through a
 * Jotunn CustomItem, removes its "stew" child and its food effects, and makes it an unstackable
 * material. It then builds a model from the Tankard mug mesh with tinted mead materials, renders
 * an icon and adds the item to ItemManager. A vessel's batch lives in its m_customData: Create
 * writes MustData there, and TooltipSuffix reads it back. Register must run before Prefab or
 * Create are used, because until then Prefab is null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Press
{
    /// <summary>
    /// Сосуд с суслом. Занимает слот, несёт своё содержимое в ItemData.m_customData; один сосуд — одна
    /// партия.
    /// </summary>
    internal static class VesselItem
    {
        public const string PrefabName = "Winemaking_MustVessel";

        /// <summary>Имя корневого объекта модели сосуда.</summary>
        public const string ModelName = "must_vessel";

        private static readonly Color MustColor = new Color(0.40f, 0.13f, 0.20f);
        public const string NameToken = "$winemaking_press_vessel";

        private static CustomItem _item;

        public static GameObject Prefab => _item?.ItemPrefab;

        public static void Register()
        {
            // The vessel starts as a copy of the "MeadBaseHealthMinor" prefab.
            _item = new CustomItem(PrefabName, "MeadBaseHealthMinor", new ItemConfig
            {
                Name = NameToken,
                Description = "$winemaking_press_vessel_desc",
                StackSize = 1,
                Weight = 4f
            });

            var go = _item.ItemPrefab;

            // Дочерний объект "stew" эталонного префаба сосуду не нужен.
            var stew = go.transform.Find("stew");
            if (stew != null)
            {
                UnityEngine.Object.DestroyImmediate(stew.gameObject);
            }

            var shared = _item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Set again on the shared data, alongside the ItemConfig, so each item holds exactly
            // one batch.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_teleportable = true;
            shared.m_value = 0;

            // Сосуд не съедается.
            shared.m_consumeStatusEffect = null;
            shared.m_food = 0f;

            // The model has to exist before SetIcon renders the prefab.
            BuildModel(go);
            SetIcon();

            ItemManager.Instance.AddItem(_item);
        }

        /// <summary>
        /// Меш и материалы берутся от кружки (Tankard); материалы мёда подкрашиваются цветом сусла.
        /// </summary>
        private static void BuildModel(GameObject go)
        {
            var tankard = PrefabManager.Cache.GetPrefab<GameObject>("Tankard");

            MeshFilter mugFilter = null;
            // If several meshes are named "mug", the last one found is used.
            foreach (var filter in tankard.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null && filter.sharedMesh.name == "mug")
                {
                    mugFilter = filter;
                }
            }

            // The model root is created even when the mesh is missing, so such a vessel has an
            // empty child object.
            var model = new GameObject(ModelName) { layer = go.layer };
            model.transform.SetParent(go.transform, false);

            if (mugFilter == null)
            {
                WinemakingPlugin.Log.LogWarning("press: Tankard mug mesh not found, vessel has no model");
                return;
            }

            var mesh = mugFilter.sharedMesh;

            var src = mugFilter.GetComponent<MeshRenderer>().sharedMaterials;
            var materials = new Material[src.Length];
            for (var i = 0; i < src.Length; i++)
            {
                // Only materials whose names start with "mead" are tinted; the rest are reused as
                // they are.
                materials[i] = src[i] != null && src[i].name.StartsWith("mead")
                    ? Visuals.Tinted(src[i], MustColor, "winemaking_must_liquid")
                    : src[i];
            }

            var visual = new GameObject("mug") { layer = go.layer };
            visual.transform.SetParent(model.transform, false);
            visual.transform.localScale = Vector3.one * 1.45f;

            // Ставим меш на дно: центр по XZ и -min.y по высоте.
            var bounds = mesh.bounds;
            // The offsets are multiplied by 1.45 because they apply in the parent's space. If
            // min.y is -0.1, the offset is 0.145, which puts the scaled mesh's bottom at the
            // model's origin.
            visual.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * 1.45f;
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterials = materials;

            // Бокс по габаритам меша.
            var col = model.AddComponent<BoxCollider>();
            // The box sits on the unscaled model root, so it is scaled by hand. A mesh 0.2 tall
            // gives a box 0.29 tall with its center at 0.145, so the box's bottom is at y = 0.
            col.center = new Vector3(0f, bounds.size.y * 1.45f * 0.5f, 0f);
            col.size = bounds.size * 1.45f;
        }

        private static void SetIcon()
        {
            // No icon is rendered in a headless process.
            if (Visuals.IsHeadless)
            {
                return;
            }

            var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(_item.ItemPrefab)
            {
                Rotation = Quaternion.Euler(20f, -35f, 0f),
                Width = 128,
                Height = 128,
                UseCache = false
            });
            // If rendering returns null, the icons inherited from the base item remain.
            if (icon != null)
            {
                _item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            }
        }

        public static bool Is(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            // Без m_dropPrefab сосуд узнаётся по токену имени.
            if (item.m_dropPrefab != null)
            {
                // An item with a drop prefab is judged only by that prefab's name.
                return item.m_dropPrefab.name == PrefabName;
            }
            return item.m_shared != null && item.m_shared.m_name == NameToken;
        }

        /// <summary>Новый сосуд с данными партии: стек 1, качество 1.</summary>
        public static ItemDrop.ItemData Create(MustData data)
        {
            // Each vessel gets a fresh dictionary, so its batch data is never shared with the
            // prefab's template item data.
            var item = Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = Prefab;
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_customData = new Dictionary<string, string>();
            data.WriteTo(item.m_customData);
            return item;
        }

        // Каждая ошибка чтения пишется в лог один раз.
        private static readonly HashSet<string> LoggedErrors = new HashSet<string>();

        /// <summary>Строки подсказки сосуда: порции, состав и добавки.</summary>
        public static string TooltipSuffix(ItemDrop.ItemData item)
        {
            var sb = new StringBuilder();

            // Unreadable data produces an "invalid" line plus the error text, and the item itself
            // is not modified.
            if (!MustData.TryRead(item, out var data, out var error))
            {
                if (LoggedErrors.Add(error))
                {
                    WinemakingPlugin.Log.LogWarning("press: vessel of raw must has unreadable batch data (" +
                                                    error + "); the item is kept unchanged");
                }
                sb.Append("\n<color=#ff6060>$winemaking_press_tt_invalid</color>\n<color=#aaaaaa>")
                    .Append(error).Append("</color>");
                return sb.ToString();
            }

            sb.Append("\n$winemaking_press_tt_portions: <color=orange>").Append(data.Portions).Append("</color>");

            sb.Append("\n$winemaking_press_tt_contents:");
            foreach (var f in Fruit.All)
            {
                // The Counts array is indexed by Fruit.Index; fruits with a zero count are left
                // out.
                var n = data.Counts[f.Index];
                if (n > 0)
                {
                    sb.Append("\n  ").Append(f.NameToken).Append(" <color=orange>×").Append(n).Append("</color>");
                }
            }
            AppendAdditives(sb, data.Adds);
            return sb.ToString();
        }

        /// <summary>Строки добавок для подсказки.</summary>
        public static void AppendAdditives(StringBuilder sb, int[] adds)
        {
            // When every additive count is zero, the whole additives section is omitted.
            if (!AdditiveCounts.Any(adds))
            {
                return;
            }
            sb.Append("\n$winemaking_press_tt_additives:");
            foreach (var a in Additive.All)
            {
                var n = adds[a.Index];
                if (n > 0)
                {
                    sb.Append("\n  ").Append(a.NameToken).Append(" <color=orange>×").Append(n).Append("</color>");
                }
            }
        }

        /// <summary>Первый материал префаба, имя которого начинается с префикса.</summary>
        public static Material FindMaterial(string prefab, string namePrefix)
        {
            // Returns null when the prefab is not cached or no material matches. Otherwise it
            // returns the first match in child-renderer order.
            var go = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
            if (go == null)
            {
                return null;
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m != null && m.name.StartsWith(namePrefix))
                    {
                        return m;
                    }
                }
            }
            return null;
        }
    }
}
