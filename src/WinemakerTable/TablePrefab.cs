/*
 * Registers the winemaker's table as a hammer building piece, made by cloning the vanilla
 * workbench prefab. Register clones the workbench, sets its comfort to zero, builds decorative
 * props on top and adds the WinemakerTable component. It then renders an icon and hands the piece
 * to Jotunn with a cost parsed from the config string. The props are an open book, an inkwell with
 * a quill and two bottles copied from the meadow wine's meshes, all placed relative to the table's
 * rendered bounds. Until Register succeeds, _piece stays null, so PrefabObject, Icon and ApplyCost
 * return null or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;
using Object = UnityEngine.Object;

namespace Winemaking.Features.WinemakerTable
{
    internal static class TablePrefab
    {
        public const string Prefab = "Winemaking_WinemakerTable";
        private const string BaseTable = "piece_table";

        public const float IconYaw = 30f;

        /// <summary>
        /// Set only by Register. Later config changes edit this piece's runtime Piece component
        /// through ApplyCost.
        /// </summary>
        private static CustomPiece _piece;

        public static void Register()
        {
            // Returns null when the base prefab can't be found. Register then logs the error and
            // stops before anything is subscribed.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(Prefab, BaseTable);
            if (prefab == null)
            {
                WinemakingPlugin.Log.LogError("winemaker's table: vanilla piece_table not found, the table is not added");
                return;
            }

            // The cloned workbench gives no comfort.
            prefab.GetComponent<Piece>().m_comfort = 0;

            // Props are added before the icon is rendered, so the icon shows the book, inkwell and
            // bottles.
            BuildProps(prefab);
            prefab.AddComponent<WinemakerTable>();

            // The cost is read once here from the current config value; after this, only ApplyCost
            // changes it.
            var config = new PieceConfig
            {
                Name = "$winemaking_table_piece",
                Description = "$winemaking_table_piece_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Usage = new[] { PieceUsages.Crafting },
                CraftingStation = CraftingStations.Workbench,
                Requirements = Requirements(TableConfig.Cost.Value)
            };

            // On a headless server there is no rendering, so the piece is registered without an
            // icon.
            if (!Visuals.IsHeadless)
                config.Icon = PieceIcons.Render(prefab, IconYaw, 35f);

            _piece = new CustomPiece(prefab, false, config);
            PieceManager.Instance.AddPiece(_piece);
            // Subscribed only after _piece exists, so ApplyCost always has a piece to update.
            SyncedConfig.Changed += ApplyCost;
        }

        /// <summary>The registered prefab.</summary>
        public static GameObject PrefabObject => _piece?.PiecePrefab;

        public static Sprite Icon => _piece?.Piece?.m_icon;

        /// <summary>
        /// Parts that parse are kept and the rest are only logged. For example, one valid item next
        /// to one garbled one gives a one-item cost.
        /// </summary>
        private static RequirementConfig[] Requirements(string raw)
        {
            var parts = TableConfig.ParseCost(raw, out var skipped);
            if (skipped.Count > 0)
                WinemakingPlugin.Log.LogWarning("winemaker's table: cost parts not understood: "
                    + string.Join(", ", skipped));
            // An empty or fully broken string would make the piece free: fall
            // back to the built-in cost instead.
            if (parts.Count == 0)
                parts = TableConfig.ParseCost(TableConfig.DefaultCost, out _);

            // Amount per level is 0 and recover is true, so the materials are refunded when the
            // piece is dismantled.
            return parts.Select(kv => new RequirementConfig(kv.Key, kv.Value, 0, true)).ToArray();
        }

        /// <summary>
        /// Rebuilds the live requirements from the current config, resolving each item name through
        /// ObjectDB. Unknown names are skipped with a warning.
        /// </summary>
        private static void ApplyCost()
        {
            var piece = _piece?.Piece;
            if (piece == null || ObjectDB.instance == null) return;

            var reqs = new List<Piece.Requirement>();
            foreach (var kv in TableConfig.ParseCost(TableConfig.Cost.Value, out var skipped))
            {
                var item = ObjectDB.instance.GetItemPrefab(kv.Key)?.GetComponent<ItemDrop>();
                if (item == null) { WinemakingPlugin.Log.LogWarning($"winemaker's table: cost item '{kv.Key}' not found"); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = kv.Value, m_recover = true });
            }
            // If no item resolves, including on an empty string, the previous requirements stay in
            // place. This matches the fallback in Requirements and keeps the piece from becoming
            // free.
            if (reqs.Count > 0)
                piece.m_resources = reqs.ToArray();
        }

        /// <summary>
        /// An open book, an inkwell with a quill and two tinted bottles, set on
        /// top of the table mesh (at 0.9 when its bounds are too flat). The
        /// props share the prefab's layer.
        /// </summary>
        private static void BuildProps(GameObject prefab)
        {
            // Bounds are in the prefab root's local space. With no rendered meshes they have zero
            // size, so the height test fails and topY becomes 0.9.
            var local = RenderBounds(prefab);
            var topY = local.size.y > 0.1f ? local.max.y : 0.9f;
            var layer = prefab.layer;

            var props = new GameObject("winemaking_props") { layer = layer };
            props.transform.SetParent(prefab.transform, false);

            var cube = Primitive(PrimitiveType.Cube);
            var cylinder = Primitive(PrimitiveType.Cylinder);
            var wood = WineItems.FindMaterial("Tankard", "mug");
            // When the wood material is missing or the game runs headless, every material here is
            // null. Part and AddBottle then leave their renderers' default materials.
            var hasMats = wood != null && !Visuals.IsHeadless;
            var pageMat = hasMats ? LoreItems.Textured(wood, BookArt.Parchment.texture, Color.white, "winemaking_table_paper") : null;
            var coverMat = hasMats ? LoreItems.Textured(wood, BookArt.LeatherLight.texture,
                new Color(0.42f, 0.15f, 0.11f), "winemaking_table_leather") : null;
            var marksMat = hasMats ? LoreItems.Textured(wood, BookArt.White.texture,
                new Color(0.08f, 0.07f, 0.08f), "winemaking_table_ink") : null;
            var quillMat = hasMats ? LoreItems.Textured(wood, BookArt.White.texture,
                new Color(0.92f, 0.9f, 0.85f), "winemaking_table_quill") : null;

            // One open book with ruled lines on its pages.
            GameObject Book(string name)
            {
                var g = new GameObject(name) { layer = layer };
                g.transform.SetParent(props.transform, false);
                g.transform.localPosition = new Vector3(
                    local.center.x - 0.15f, topY, local.center.z);
                g.transform.localRotation = Quaternion.Euler(0, 8f, 0);
                Part(g, "cover", cube, coverMat, new Vector3(0, 0.006f, 0), new Vector3(0.62f, 0.012f, 0.44f), Quaternion.identity);
                Part(g, "page_l", cube, pageMat, new Vector3(-0.145f, 0.026f, 0), new Vector3(0.29f, 0.03f, 0.41f), Quaternion.Euler(0, 0, -4));
                Part(g, "page_r", cube, pageMat, new Vector3(0.145f, 0.026f, 0), new Vector3(0.29f, 0.03f, 0.41f), Quaternion.Euler(0, 0, 4));
                // A thin leather ribbon across the pages.
                Part(g, "ribbon", cube, coverMat, new Vector3(0.02f, 0.043f, -0.05f), new Vector3(0.018f, 0.003f, 0.3f), Quaternion.identity);
                // A fixed seed gives the same line lengths on every registration.
                var rnd = new System.Random(11);
                for (var side = -1; side <= 1; side += 2)
                    for (var i = 0; i < 8; i++)
                    {
                        // Each length falls between 0.17 and 0.23, and the eighth line is halved,
                        // so 0.2 becomes 0.1.
                        var lineLen = 0.17f + (float)rnd.NextDouble() * 0.06f;
                        if (i == 7) lineLen *= 0.5f;
                        // Shorter lines shift so they share a left edge. On the right page a full
                        // 0.22 line sits at 0.145 with its left edge at 0.035; a 0.1 line gets x =
                        // 0.145 - 0.06 = 0.085, and its left edge is also 0.035.
                        var x = side * 0.145f - (0.22f - lineLen) * 0.5f;
                        // Rows run from z = 0.15 down to 0.15 - 7 * 0.04 = -0.13, each tilted by
                        // the same 4° as its page.
                        Part(g, "line", cube, marksMat, new Vector3(x, 0.0425f + side * 0f, 0.15f - i * 0.04f),
                            new Vector3(lineLen, 0.002f, 0.007f), Quaternion.Euler(0, 0, side * 4));
                    }
                return g;
            }

            Book("book");

            // The inkwell with a quill standing in it.
            var inkwell = new GameObject("inkwell") { layer = layer };
            inkwell.transform.SetParent(props.transform, false);
            // Like the book and bottles, the inkwell is offset from the bounds centre, so it
            // follows the table mesh wherever that is modelled.
            inkwell.transform.localPosition = new Vector3(
                local.center.x + 0.38f, topY, local.center.z - 0.12f);
            Part(inkwell, "pot", cylinder, marksMat, new Vector3(0, 0.04f, 0), new Vector3(0.09f, 0.04f, 0.09f), Quaternion.identity);
            Part(inkwell, "neck", cylinder, marksMat, new Vector3(0, 0.09f, 0), new Vector3(0.05f, 0.012f, 0.05f), Quaternion.identity);

            var quill = new GameObject("quill") { layer = layer };
            // The quill is parented to the inkwell, so it starts at the neck height (0.09) and
            // then tilts.
            quill.transform.SetParent(inkwell.transform, false);
            quill.transform.localPosition = new Vector3(0, 0.09f, 0);
            quill.transform.localRotation = Quaternion.Euler(0, 40f, 25f);
            Part(quill, "shaft", cylinder, quillMat, new Vector3(0, 0.11f, 0), new Vector3(0.006f, 0.12f, 0.006f), Quaternion.identity);
            Part(quill, "vane", cube, quillMat, new Vector3(0.012f, 0.16f, 0), new Vector3(0.028f, 0.15f, 0.002f), Quaternion.identity);

            // Two bottles tinted with wine colours from the palette.
            AddBottle(props, new Vector3(local.center.x + 0.42f, topY,
                local.center.z + 0.16f), WineColor.Palette[5]);
            AddBottle(props, new Vector3(local.center.x + 0.58f, topY,
                local.center.z + 0.02f), WineColor.Palette[1]);
        }

        /// <summary>
        /// Copies the meshes under the meadow wine's "attach" child to pos,
        /// tinting the "bottle" mesh with the given colour.
        /// </summary>
        private static void AddBottle(GameObject root, Vector3 pos, Color color)
        {
            // Does nothing when the meadow wine prefab or its "attach" child is missing, so the
            // table may have fewer bottles.
            var meadowWine = WineItems.Prefab(WineRecipe.ById("meadow"));
            var stock = meadowWine != null ? meadowWine.transform.Find("attach") : null;
            if (stock == null) return;

            var bottle = new GameObject("bottle") { layer = root.layer };
            bottle.transform.SetParent(root.transform, false);
            bottle.transform.localPosition = pos;
            bottle.transform.localScale = stock.localScale;
            // The true argument includes inactive children, so hidden meshes of the stock bottle
            // are copied as well.
            foreach (var mf in stock.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                var mats = mr != null ? mr.sharedMaterials : new Material[0];
                // Only the mesh named "bottle" is tinted. Its first material is replaced with a
                // one-material array, and the other meshes keep the stock shared materials.
                if (mf.name == "bottle" && mats.Length > 0 && mats[0] != null)
                    mats = new[] { Visuals.Tinted(mats[0], color, "winemaking_table_glass") };

                // Each mesh becomes a direct child of the new bottle and copies the source's local
                // transform.
                var child = new GameObject(mf.name) { layer = root.layer };
                child.transform.SetParent(bottle.transform, false);
                child.transform.localPosition = mf.transform.localPosition;
                child.transform.localRotation = mf.transform.localRotation;
                child.transform.localScale = mf.transform.localScale;
                child.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
        }

        /// <summary>
        /// The size becomes localScale, so the unit primitive mesh is stretched to those
        /// dimensions; for example, a 0.62 × 0.012 × 0.44 cube forms the book cover. A null
        /// material leaves the renderer's default.
        /// </summary>
        private static GameObject Part(GameObject parent, string name, Mesh mesh, Material mat,
            Vector3 pos, Vector3 size, Quaternion rot)
        {
            var go = new GameObject(name) { layer = parent.layer };
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            return go;
        }

        /// <summary>Union of the rendered meshes' bounds corners in the root's local space.</summary>
        private static Bounds RenderBounds(GameObject prefab)
        {
            var result = new Bounds();
            // A default Bounds sits at the origin, and encapsulating into it would drag the box to
            // include the origin. The first corner therefore seeds the result instead.
            var started = false;
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                var b = mf.sharedMesh.bounds;
                // The mesh bounds are axis-aligned in mesh space, so all eight corners go through
                // the mesh-to-root matrix before merging. This covers rotated and scaled children.
                var m = prefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                foreach (var corner in Corners(b))
                {
                    var p = m.MultiplyPoint3x4(corner);
                    if (!started) { result = new Bounds(p, Vector3.zero); started = true; continue; }
                    result.Encapsulate(p);
                }
            }
            return result;
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bits 0, 1 and 2 of i choose min or max for x, y and z. For example, i = 5 (binary
            // 101) gives max.x, min.y, max.z.
            for (var i = 0; i < 8; i++)
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
        }

        private static Mesh Primitive(PrimitiveType type)
        {
            // A temporary primitive is created only to borrow Unity's built-in mesh. It is
            // destroyed at once so no stray object remains in the scene.
            var go = GameObject.CreatePrimitive(type);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(go);
            return mesh;
        }
    }
}
