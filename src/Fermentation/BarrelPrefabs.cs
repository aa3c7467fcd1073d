/*
 * Sets up the two barrel pieces at load time, ferment first and aging second. Each clones the
 * vanilla fermenter prefab, drops its Fermenter component, reshapes what is left, attaches the
 * mod's own barrel behaviour, and then goes through AddPiece. AddPiece gives both the same hammer,
 * category and workbench settings, and each supplies its own name token, costs and icon angle. The
 * only shared state is the single cached tinted wood material used by the ferment barrel.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Winemaking.Core;
using UnityEngine;

namespace Winemaking.Features.Fermentation
{
    /// <summary>
    /// Registers the two wine-barrel prefabs: the must barrel (a cloned
    /// vanilla fermenter with tinted wood, see FermentBarrel) and the aging
    /// barrel (a cloned fermenter stripped of its model, with its own model
    /// built by AgingVisual, see AgingBarrel). Both are hammer pieces in the
    /// crafting category.
    /// </summary>
    internal static class BarrelPrefabs
    {
        public const string FermentPrefab = "Winemaking_FermentBarrel";
        /// <summary>
        /// Applied to the whole cloned prefab. Its particle systems are switched to hierarchy
        /// scaling so their effects shrink along with it.
        /// </summary>
        public const float FermentScale = 0.8f;     // relative to the vanilla fermenter
        public const string AgingPrefab = "Winemaking_AgingBarrel";
        public const float FermentIconYaw = 30f;    // see PieceIcons
        public const float AgingIconYaw = 40f;

        public static void Register()
        {
            RegisterFerment();
            RegisterAging();
        }

        // ---------------------------------------------------------- ferment

        private static void RegisterFerment()
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(FermentPrefab, "fermenter");
            // DestroyImmediate is used rather than Destroy, so the component is already gone
            // before the next setup steps run in the same frame.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Fermenter>());
            // fermenter controls the must barrel does not use
            foreach (var child in new[] { "add_button", "tap_button", "roofcheckpoint", "output" })
            {
                var t = prefab.transform.Find(child);
                if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            // Materials whose name begins with "fermenter" are given the tinted copy that Cached
            // returns.
            Visuals.ReplaceMaterials(prefab, m => m.name.StartsWith("fermenter") ? Cached(m, "winemaking_ferment_wood", src =>
                Visuals.Tinted(src, new Color(0.62f, 0.42f, 0.42f), "winemaking_ferment_wood")) : null);
            prefab.AddComponent<FermentBarrel>();
            prefab.transform.localScale = Vector3.one * FermentScale;
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Without hierarchy scaling, the particles would ignore the 0.8 scale of the
                // parent prefab.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            prefab.GetComponent<Piece>().m_comfort = 0;
            AddPiece(prefab, "$winemaking_wine_ferment_piece", new[]
            {
                new RequirementConfig("FineWood", 15),
                new RequirementConfig("BronzeNails", 8),
                new RequirementConfig("Resin", 5),
            }, FermentIconYaw);
        }

        private static Material _cachedTint;

        /// <summary>
        /// Only one material is ever kept. The first call tints src, and every later call returns
        /// that same copy whatever src or name it is given, so all matching fermenter materials
        /// share one tint.
        /// </summary>
        private static Material Cached(Material src, string name, Func<Material, Material> make)
        {
            if (_cachedTint == null) _cachedTint = make(src);
            return _cachedTint;
        }

        // --------------------------------------------------------- aging

        private static void RegisterAging()
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(AgingPrefab, "fermenter");
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Fermenter>());
            // the donor's LODs and model go; AgingVisual builds its own
            var lod = prefab.GetComponent<LODGroup>();
            if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
            // The loop runs from the last child down to index 0 because each immediate destroy
            // removes a child and shifts the indices of those after it.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            var wear = prefab.GetComponent<WearNTear>();
            // The wear-state and fragment settings are cleared because the donor's model children
            // have just been removed and AgingVisual's model provides none of them.
            wear.m_new = null;
            wear.m_worn = null;
            wear.m_broken = null;
            wear.m_wet = null;
            wear.m_fragmentRoots = null;
            wear.m_autoCreateFragments = false;

            // The model is built before AgingBarrel is added, so the "model/bung" child already
            // exists when the barrel's AgingVisual looks it up.
            AgingVisual.BuildModel(prefab);
            prefab.AddComponent<AgingBarrel>();
            var piece = prefab.GetComponent<Piece>();
            piece.m_comfort = 0;
            piece.m_groundPiece = false;
            piece.m_clipEverything = false;
            piece.m_noInWater = true;
            piece.m_noClipping = false;
            AddPiece(prefab, "$winemaking_wine_aging_piece", new[]
            {
                new RequirementConfig("FineWood", 20),
                new RequirementConfig("IronNails", 10),
                new RequirementConfig("Resin", 5),
            }, AgingIconYaw);
        }

        // --------------------------------------------------------- shared

        private static void AddPiece(GameObject prefab, string nameToken,
                                     RequirementConfig[] requirements, float iconYaw)
        {
            var cfg = new PieceConfig
            {
                Name = nameToken,
                Description = nameToken + "_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Usage = new[] { PieceUsages.Crafting },
                CraftingStation = CraftingStations.Workbench,
                Requirements = requirements
            };
            // An icon is rendered only when graphics are available. A headless server registers
            // the piece without one.
            if (!Visuals.IsHeadless) cfg.Icon = PieceIcons.Render(prefab, iconYaw, 35f);
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, cfg));
        }
    }
}
