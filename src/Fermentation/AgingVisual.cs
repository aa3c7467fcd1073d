using System;
using Jotunn.Managers;
using Winemaking.Core;
using UnityEngine;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// The aging barrel's own model: the vanilla barrell mesh laid on its
    /// side and scaled up, resting on a wooden cradle between two side
    /// rails, with a bung shown while a vessel rests. Cradle, rails and
    /// bung are primitive meshes using the bathtub's wood material (the bung
    /// a tinted copy of it). A box collider covers the whole model for
    /// interaction. Everything lives under the prefab's "model" child.
    /// </summary>
    internal sealed class AgingVisual
    {
        private readonly GameObject _bung;

        public AgingVisual(Transform root)
        {
            _bung = root.Find("model/bung")?.gameObject;
        }

        public void Apply(bool occupied)
        {
            _bung?.SetActive(occupied);
        }

        public static void BuildModel(GameObject prefab)
        {
            int pieceLayer = LayerMask.NameToLayer("piece");
            var model = new GameObject("model") { layer = pieceLayer };
            model.transform.SetParent(prefab.transform, false);
            Mesh cube = PrimitiveMesh(PrimitiveType.Cube);
            Mesh cylinder = PrimitiveMesh(PrimitiveType.Cylinder);
            Material wood = FindMaterial("piece_bathtub", "HotTub_mat");
            Material cork = wood != null ? Visuals.Tinted(wood, new Color(0.85f, 0.66f, 0.45f),
                "winemaking_aging_cork") : null;

            float radius = 0.62f;         // fallback without the barrel mesh
            float modelLength = 1.6f;
            float cradle = 0.26f;         // wood between the barrel and the floor
            // The barrel axis sits one radius above the cradle, sunk 0.04 into it: 0.26 + 0.62 -
            // 0.04 = 0.84 with the fallback radius.
            float axisHeight = cradle + radius - 0.04f;
            var vanilla = PrefabManager.Cache.GetPrefab<GameObject>("barrell");
            var barrelMesh = vanilla != null ? vanilla.GetComponentInChildren<MeshFilter>(true) : null;
            if (barrelMesh != null && barrelMesh.sharedMesh != null)
            {
                // The vanilla barrell mesh with its own materials, laid on its
                // side (90° about X) and centred on the barrel axis; its size
                // then sets the cradle's radius and length.
                Mesh mesh = barrelMesh.sharedMesh;
                var barrel = new GameObject("barrel") { layer = pieceLayer };
                barrel.transform.SetParent(model.transform, false);
                barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                barrel.transform.localScale = Vector3.one * BarrelScale;
                // The rotated mesh centre is subtracted so the mesh's own bounds centre lands on
                // the axis, not its pivot.
                barrel.transform.localPosition = new Vector3(0f, axisHeight, 0f)
                    - barrel.transform.localRotation * (mesh.bounds.center * BarrelScale);
                barrel.AddComponent<MeshFilter>().sharedMesh = mesh;
                barrel.AddComponent<MeshRenderer>().sharedMaterials =
                    barrelMesh.GetComponent<MeshRenderer>().sharedMaterials;
                // Lying on its side, the mesh's X/Z extents become the radius and its Y size the
                // length, both times 1.45.
                radius = Mathf.Max(mesh.bounds.extents.x, mesh.bounds.extents.z) * BarrelScale;
                modelLength = mesh.bounds.size.y * BarrelScale;
                // The barrel position is set again because axisHeight moved with the measured
                // radius.
                axisHeight = cradle + radius - 0.04f;     // radius changes with the mesh
                barrel.transform.localPosition = new Vector3(0f, axisHeight, 0f)
                    - barrel.transform.localRotation * (mesh.bounds.center * BarrelScale);
            }
            else
                WinemakingPlugin.Log.LogWarning("aging barrel: vanilla barrell mesh not found");

            for (int side = -1; side <= 1; side += 2)
            {
                // Two cradles sit at ±30% of the length and two rails at ±75% of the radius; side
                // runs only -1 and 1.
                Box(model, "cradle" + (side < 0 ? "B" : "F"), cube, wood,
                    new Vector3(0f, cradle * 0.5f, side * modelLength * 0.3f),
                    new Vector3(radius * 2.1f, cradle, 0.18f));
                Box(model, "rail" + (side < 0 ? "L" : "R"), cube, wood,
                    new Vector3(side * radius * 0.75f, 0.05f, 0f),
                    new Vector3(0.14f, 0.1f, modelLength * 0.85f));
            }
            // The bung sits just above the barrel top and starts hidden; AgingVisual finds it by
            // the path "model/bung".
            Box(model, "bung", cylinder, cork,
                new Vector3(0f, axisHeight + radius + 0.02f, 0f),
                new Vector3(0.10f, 0.05f, 0.10f)).SetActive(false);

            var colliders = new GameObject("colliders") { layer = pieceLayer };
            colliders.transform.SetParent(prefab.transform, false);
            var box = colliders.AddComponent<BoxCollider>();   // interact ray
            // One box spans floor to barrel top, centred at half that height, so the whole model
            // answers the interact ray.
            box.center = new Vector3(0f, (axisHeight + radius) * 0.5f, 0f);
            box.size = new Vector3(radius * 2.1f, axisHeight + radius, modelLength);
        }

        private const float BarrelScale = 1.45f;

        private static GameObject Box(GameObject parent, string name, Mesh mesh,
                                      Material mat, Vector3 pos, Vector3 size)
        {
            var box = new GameObject(name) { layer = parent.layer };
            box.transform.SetParent(parent.transform, false);
            box.transform.localPosition = pos;
            box.transform.localScale = size;
            box.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = box.AddComponent<MeshRenderer>();
            // Without the wood material the renderer keeps no assigned material.
            if (mat != null) renderer.sharedMaterial = mat;
            return box;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var temp = GameObject.CreatePrimitive(type);
            var mesh = temp.GetComponent<MeshFilter>().sharedMesh;
            // The mesh is a shared built-in asset, so destroying the temporary object leaves it
            // usable.
            UnityEngine.Object.DestroyImmediate(temp);
            return mesh;
        }

        private static Material FindMaterial(string prefab, string name)
        {
            var source = PrefabManager.Cache.GetPrefab<GameObject>(prefab);
            if (source != null)
                foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
                    foreach (var mat in renderer.sharedMaterials)
                        if (mat != null && mat.name == name) return mat;
            WinemakingPlugin.Log.LogWarning("aging barrel: material " + name + " not found on " + prefab);
            return null;
        }
    }
}
