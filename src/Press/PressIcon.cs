/*
 * Builds a press portrait image from a prefab. Stage copies the prefab's "model" child under an
 * inactive holder and lays dark grape clusters on it at the spots given by
 * PressModel.ClusterSpots. Render passes that staged copy to PieceIcons.Render at a fixed yaw,
 * then destroys the holder in a finally block, so the copy is removed even if rendering throws.
 * When the prefab or its "model" child is missing, nothing is staged and Render returns null.
 */
using System;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.Press
{
    /// <summary>
    /// The press's portrait: a copy of the press model with dark grapes laid on it.
    /// </summary>
    internal static class PressIcon
    {
        public const float Yaw = -150f;
        /// <summary>
        /// Upper limit on clusters; fewer are placed if ClusterSpots returns fewer spots.
        /// </summary>
        private const int Clusters = 16;

        public static Sprite Render(GameObject prefab, float pitch = 35f)
        {
            GameObject staged = Stage(prefab);
            // Null here means nothing was created, so there is nothing to destroy.
            if (staged == null) return null;
            try
            {
                return Core.PieceIcons.Render(staged, Yaw, pitch);
            }
            finally
            {
                // Destroying the holder takes the press with it.
                UnityEngine.Object.Destroy(staged.transform.parent.gameObject);
            }
        }

        internal static GameObject Stage(GameObject prefab)
        {
            Transform model = prefab != null ? prefab.transform.Find("model") : null;
            if (model == null) return null;

            var holder = new GameObject("Winemaking_PressIconHolder");
            // Deactivated before anything is parented to it, so the copied model and the clusters
            // stay inactive in the hierarchy.
            holder.SetActive(false);
            var stage = new GameObject("Winemaking_GrapePress_icon");
            stage.transform.SetParent(holder.transform, false);
            GameObject m = UnityEngine.Object.Instantiate(model.gameObject, stage.transform, false);
            m.name = "model";

            AddGrapes(stage.transform);
            // The stage is returned, not the holder; whoever stages must destroy
            // stage.transform.parent, as Render does.
            return stage;
        }

        // Clusters copy the largest mesh of the dark grape item, with its scale and rotation
        // re-derived relative to the item prefab.
        private static void AddGrapes(Transform stage)
        {
            GameObject grapePrefab = GrapeItems.Grapes.TryGetValue(GrapeVariety.Dark.Id, out CustomItem grapeItem)
                ? grapeItem.ItemPrefab
                : null;
            MeshFilter donor = null;
            if (grapePrefab != null)
            {
                foreach (MeshFilter mf in grapePrefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null || mf.GetComponent<MeshRenderer>() == null) continue;
                    // Keeps the mesh with the most vertices among those that also have a renderer;
                    // on a tie the first one found stays.
                    if (donor == null || mf.sharedMesh.vertexCount > donor.sharedMesh.vertexCount)
                    {
                        donor = mf;
                    }
                }
            }
            // Without the grape item or a rendered mesh, the press is staged bare.
            if (donor == null) return;

            Vector3 donorScale = donor.transform.lossyScale;
            Vector3 prefabScale = grapePrefab.transform.lossyScale;
            // Example: donor lossyScale 0.5 against a prefab lossyScale of 1 gives 0.5, and times
            // the 2.4 fallback that is 1.2 on each axis.
            Vector3 local = new Vector3(
                donorScale.x / prefabScale.x,
                donorScale.y / prefabScale.y,
                donorScale.z / prefabScale.z)
                * (Fruit.ById(GrapeVariety.Dark.Id)?.ModelScale ?? 2.4f);
            Quaternion relative = Quaternion.Inverse(grapePrefab.transform.rotation) * donor.transform.rotation;
            Material[] materials = donor.GetComponent<MeshRenderer>().sharedMaterials;

            Vector3[] spots = PressModel.ClusterSpots();
            // The fixed seed gives the same tilts on every render.
            var rng = new System.Random(7);
            for (int i = 0; i < Clusters && i < spots.Length; i++)
            {
                var cluster = new GameObject("grapes");
                cluster.transform.SetParent(stage, false);
                cluster.transform.localRotation = Quaternion.Euler(
                    (float)rng.NextDouble() * 40f - 20f,
                    (float)rng.NextDouble() * 360f,
                    (float)rng.NextDouble() * 50f - 25f) * relative;
                cluster.transform.localScale = local;
                // Seated so the bunch's own centre sits on the spot, rather than its origin.
                Vector3 pivot = cluster.transform.localRotation * Vector3.Scale(donor.sharedMesh.bounds.center, local);
                cluster.transform.localPosition = spots[i] + Vector3.up * 0.29f - pivot;
                cluster.AddComponent<MeshFilter>().sharedMesh = donor.sharedMesh;
                cluster.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }
        }
    }
}
