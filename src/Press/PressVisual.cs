using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Winemaking.Features.Press
{
    /// What the vat shows: pulp under a juice layer, the fruit that went in on
    /// top of it, and a vessel of drink once pressing is done.
    internal sealed class PressVisual
    {
        /// <summary>
        /// Shared by every vat: both are built once from the tankard mead material and then only
        /// tinted per renderer through a property block, never edited.
        /// </summary>
        private static Material _pulpMat, _juiceMat;
        private static GameObject _splashPrefab;
        /// <summary>
        /// Set even when the lookup returns null, so a missing splash effect is searched for only
        /// once per session.
        /// </summary>
        private static bool _splashLookedUp;

        /// One fruit model, instanced under a cluster slot: its mesh, its own
        /// materials, and the part's scale and rotation relative to the item root.
        private sealed class ClusterModel
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Vector3 Scale;
            public Quaternion Rotation;
        }

        private readonly Transform _root;
        private readonly GameObject _fill;
        private readonly MeshRenderer _pulp;
        private readonly MeshRenderer _juice;
        private readonly Transform[] _slots;
        private readonly MeshFilter[] _slotFilters;
        private readonly MeshRenderer[] _slotRenderers;
        private readonly Vector3[] _spots = PressModel.ClusterSpots();
        /// <summary>
        /// Indexed by slot, 30 of them; each array here has to match the slot count the constructor
        /// looks up as c0 to c29.
        /// </summary>
        private readonly Quaternion[] _spin = new Quaternion[PressModel.ClusterSlots];
        private readonly Vector3[] _baseScale = new Vector3[PressModel.ClusterSlots];
        /// <summary>
        /// Mesh bounds centre of the model in each slot, used so squashing happens about the centre
        /// and not the pivot.
        /// </summary>
        private readonly Vector3[] _centerOffset = new Vector3[PressModel.ClusterSlots];
        private readonly GameObject _vessel;
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        private PressPhase _phase;
        /// <summary>
        /// The shown progress trails the target at 0.5 per second, so a jump from 0 to 1 takes two
        /// seconds to draw.
        /// </summary>
        private float _pulpTop, _shownProgress, _targetProgress;
        private Color _pulpColor, _juiceColor;

        /// Tint of whatever's in the vat, for the juice particles. Black until
        /// something's gone in.
        public Color JuiceColor { get { return _juiceColor; } }

        public float PulpTop { get { return _pulpTop; } }

        public bool FillActive { get { return _fill != null && _fill.activeSelf; } }

        public bool VesselShown { get { return _vessel != null && _vessel.activeSelf; } }

        public float ShownProgress { get { return _shownProgress; } }

        /// <summary>
        /// Local height of the juice surface, or 0 while the juice layer is hidden.
        /// </summary>
        public float JuiceLevel
        {
            get
            {
                if (_juice == null || !_juice.gameObject.activeSelf) return 0f;
                return _juice.transform.localPosition.y;
            }
        }

        public PressVisual(Transform root)
        {
            _root = root;
            Transform fill = root.Find("fill");
            // Without a fill child every other field stays null; Apply and Tick check _fill and
            // return early for this case.
            if (fill == null) return; // mid-build

            _fill = fill.gameObject;
            _pulp = fill.Find("pulp").GetComponent<MeshRenderer>();
            _juice = fill.Find("juice").GetComponent<MeshRenderer>();
            _pulp.sharedMaterial = PulpMaterial();
            _juice.sharedMaterial = JuiceMaterial();

            Transform clusters = fill.Find("clusters");
            _slots = new Transform[PressModel.ClusterSlots];
            _slotFilters = new MeshFilter[PressModel.ClusterSlots];
            _slotRenderers = new MeshRenderer[PressModel.ClusterSlots];
            // A stable spin per slot so a loaded vat doesn't jostle itself.
            var spin = new System.Random(7);
            for (int i = 0; i < PressModel.ClusterSlots; i++)
            {
                _slots[i] = clusters.Find($"c{i}");
                _slotFilters[i] = _slots[i].GetComponent<MeshFilter>();
                _slotRenderers[i] = _slots[i].GetComponent<MeshRenderer>();
                _spin[i] = Quaternion.Euler(
                    (float)spin.NextDouble() * 40f - 20f,
                    (float)spin.NextDouble() * 360f,
                    (float)spin.NextDouble() * 50f - 25f);
            }

            _vessel = fill.Find("vessel").gameObject;
            SetupVesselModel(_vessel);
        }

        public void Apply(PressSnapshot s)
        {
            if (_fill == null) return;
            _phase = s.Phase;
            int total = s.Total;
            // Only Pressing takes its progress from the snapshot; Done pins it at 1 and every
            // other phase at 0.
            _targetProgress = s.Phase == PressPhase.Done ? 1f : s.Phase == PressPhase.Pressing ? s.Progress : 0f;
            // Outside pressing, the shown value snaps to the target, so only pressing animates.
            if (s.Phase != PressPhase.Pressing) _shownProgress = _targetProgress;

            _fill.SetActive(total > 0);
            // An empty vat keeps its old colours and clusters, but they are hidden because the
            // fill is off.
            if (total <= 0) { VisibleClusters = 0; return; }

            var skin = Color.black;
            var juice = Color.black;
            foreach (Fruit f in Fruit.All)
            {
                // Each fruit's share of the total, so the tints blend by weight; for 6 grapes of
                // 12 the grape colours count half.
                float frac = (float)s.Counts[f.Index] / total;
                skin += f.Skin * frac;
                juice += f.Juice * frac;
            }
            // Summing premultiplied fractions blends the alpha too; it is forced back to opaque
            // afterwards.
            skin.a = juice.a = 1f;
            // A minimum HSV value keeps a dark fruit mix from turning the pulp almost black.
            _pulpColor = AtLeastValue(Color.Lerp(skin, juice, 0.5f), 0.32f);
            _juiceColor = AtLeastValue(juice, 0.28f);

            // One pulp layer per 12 fruit, at most 3: for 13 fruit the ceiling gives 2 layers and
            // a top of 0.275 + 0.1 = 0.375.
            int layers = Mathf.Clamp(Mathf.CeilToInt(total / 12f), 1, 3);
            _pulpTop = 0.275f + 0.05f * layers;

            AssignClusters(s, total);

            // The vessel only shows once pressing is done.
            _vessel.SetActive(s.Phase == PressPhase.Done);
            UpdateShape();
        }

        /// Splits the visible clusters among the fruits by largest remainder,
        /// then places them in a fixed shuffled order of slots.
        private void AssignClusters(PressSnapshot s, int total)
        {
            // Scales the count so 36 fruit fill all 30 slots; for 12 fruit that gives round(10) =
            // 10 clusters. It is never below 1 while anything is in.
            int clusterCount = Mathf.Clamp(Mathf.RoundToInt(total * PressModel.ClusterSlots / (float)PressRules.Capacity),
                1, PressModel.ClusterSlots);
            var per = new int[Fruit.Count];
            var rem = new float[Fruit.Count];
            int used = 0;
            foreach (Fruit f in Fruit.All)
            {
                float exact = clusterCount * s.Counts[f.Index] / (float)total;
                per[f.Index] = Mathf.FloorToInt(exact);
                rem[f.Index] = exact - per[f.Index];
                used += per[f.Index];
            }
            // Hands out the leftover clusters one at a time to the largest fractional remainder;
            // -1 stops a fruit being picked twice, so the shares always add up to clusterCount.
            for (; used < clusterCount; used++)
            {
                int best = 0;
                for (int k = 1; k < Fruit.Count; k++) if (rem[k] > rem[best]) best = k;
                per[best]++;
                rem[best] = -1f;
            }
            var clusterFruits = new List<Fruit>();
            foreach (Fruit f in Fruit.All)
                for (int k = 0; k < per[f.Index]; k++) clusterFruits.Add(f);

            var order = new List<int>();
            for (int i = 0; i < PressModel.ClusterSlots; i++) order.Add(i);
            // Fisher–Yates shuffle with a fixed seed, so the same slots fill in the same order
            // every time.
            var rng = new System.Random(1234);
            for (int k = order.Count - 1; k > 0; k--)
            {
                int j = rng.Next(k + 1);
                int t = order[k]; order[k] = order[j]; order[j] = t;
            }

            for (int i = 0; i < PressModel.ClusterSlots; i++) _slots[i].gameObject.SetActive(false);
            for (int n = 0; n < clusterFruits.Count; n++)
            {
                int cell = order[n];
                ClusterModel m = ClusterFor(clusterFruits[n]);
                // A fruit without a usable model leaves its slot empty, so VisibleClusters can be
                // more than the clusters drawn.
                if (m == null) continue;
                _slotFilters[cell].sharedMesh = m.Mesh;
                _slotRenderers[cell].sharedMaterials = m.Materials;
                _slots[cell].localRotation = _spin[cell] * m.Rotation;
                _baseScale[cell] = m.Scale * clusterFruits[n].ModelScale;
                // Recorded for UpdateShape, which uses it to squash each cluster about its centre.
                _centerOffset[cell] = m.Mesh.bounds.center;
                _slots[cell].gameObject.SetActive(true);
            }
            VisibleClusters = clusterFruits.Count;
        }

        public int VisibleClusters { get; private set; }

        public void Tick(float dt)
        {
            if (_fill == null || !_fill.activeSelf) return;

            // The shape is rebuilt only while the shown value is still moving, not every frame.
            if (!Mathf.Approximately(_shownProgress, _targetProgress))
            {
                _shownProgress = Mathf.MoveTowards(_shownProgress, _targetProgress, dt * 0.5f);
                UpdateShape();
            }
            // Feet are only tracked while pressing; the per-player data then goes stale until
            // pressing starts again.
            if (_phase == PressPhase.Pressing) SplashUnderFeet();
        }

        /// Positions and tints the pulp, juice and clusters for the shown
        /// progress: the juice rises while the clusters squash and sink.
        private void UpdateShape()
        {
            float p = _shownProgress;
            bool done = _phase == PressPhase.Done;

            _pulp.gameObject.SetActive(!done);
            _pulp.transform.localPosition = Vector3.up * _pulpTop;
            // As pressing goes on the pulp blends toward a darker juice tint, up to 60%, and gets
            // glossier, from 0.15 to 0.45.
            SetColor(_pulp, Color.Lerp(_pulpColor, _juiceColor * 0.75f, p * 0.6f), 0.15f + 0.3f * p);

            // While pressing the juice layer rises with progress; once done it
            // sits above the pulp.
            bool showJuice = _phase == PressPhase.Pressing || done;
            _juice.gameObject.SetActive(showJuice);
            // While pressing, the surface starts 0.012 below the pulp top and rises 0.075 over the
            // press; at 1 that is 0.063 above the pulp top.
            float level = done ? _pulpTop + 0.06f : (_pulpTop - 0.012f) + 0.075f * p;
            _juice.transform.localPosition = Vector3.up * level;
            SetColor(_juice, _juiceColor * 0.9f, 0.45f);

            // Descending, not just shrinking: clusters sink as they squash.
            float lift = 0.035f * (1 - p);
            for (int i = 0; i < PressModel.ClusterSlots; i++)
            {
                if (!_slots[i].gameObject.activeSelf) continue;
                Vector3 b = _baseScale[i];
                // Height drops to 30% while width and depth grow by 25%, so at p = 1 a 1×1×1
                // cluster becomes 1.25×0.3×1.25.
                var squash = new Vector3(b.x * (1f + 0.25f * p), b.y * (1f - 0.7f * p), b.z * (1f + 0.25f * p));
                _slots[i].localScale = squash;
                // The slot anchors the model's origin, not its centre, and it's
                // rotated; offset by the rotated, squashed mesh centre so every
                // cluster squashes about its centre rather than its pivot.
                Vector3 centre = _slots[i].localRotation * Vector3.Scale(_centerOffset[i], squash);
                _slots[i].localPosition = _spots[i] + Vector3.up *
                    (_pulpTop + lift - 0.02f * p) - centre;
                // Clusters are hidden once done, and this skips them on later passes; a new Apply
                // turns them back on.
                _slots[i].gameObject.SetActive(!done);
            }
        }

        /// Raises the value to at least minValue, keeping hue and saturation.
        private static Color AtLeastValue(Color c, float minValue)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            return Color.HSVToRGB(h, s, Mathf.Max(v, minValue));
        }

        private void SetColor(Renderer r, Color c, float gloss)
        {
            // Reads the existing block first so any other properties on it survive, and the shared
            // material stays unchanged.
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor("_Color", c);
            _mpb.SetFloat("_Glossiness", gloss);
            r.SetPropertyBlock(_mpb);
        }

        private void SplashUnderFeet()
        {
            // Floored so a zero frame time can't divide by zero in the speed and descent rates.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float now = Time.time;

            // Players who have left compare as null; this sweep only runs once more than 16 have
            // been tracked.
            if (_feet.Count > 16)
            {
                foreach (Player p in new List<Player>(_feet.Keys)) if (p == null) _feet.Remove(p);
            }

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                if (!_feet.TryGetValue(p, out Feet s)) { s = new Feet(); _feet[p] = s; }

                Vector3 pos = p.transform.position;
                Vector3 local = _root.InverseTransformPoint(pos);
                // Rates need a previous sample, so the first frame for a player reports 0 speed
                // and 0 descent.
                float descent = s.Has ? (local.y - s.LastY) / dt : 0f;
                var flat = pos - s.LastPos; flat.y = 0;
                float speed = s.Has ? flat.magnitude / dt : 0f;
                // Smooths the flat speed with a time constant of 0.15 s, so single-frame spikes
                // don't count as striding.
                s.Speed = Mathf.Lerp(s.Speed, speed, 1f - Mathf.Exp(-dt / 0.15f));
                // Updated before the range check, so rates stay correct when a player walks back
                // in from outside the vat.
                s.LastY = local.y; s.LastPos = pos; s.Has = true;

                // Counts only players inside a cylinder in vat space: radius under 1.6 and height
                // from -0.25 to 2.25.
                if (new Vector2(local.x, local.z).magnitude >= 1.5999999f || local.y >= 2.25f || local.y <= -0.25f) continue;

                bool low = local.y < 0.4f;
                // A landing is falling faster than 1.5 units per second while below 0.4 in vat
                // space.
                bool landing = low && descent < -1.5f;
                bool striding = low && s.Speed > 2f;
                var at = pos + Vector3.up * 0.05f;

                // Landings may splash every 0.25 s and strides every 0.6 s, but both share one
                // timestamp.
                if ((landing && now - s.LastSplash > 0.25f) || (striding && now - s.LastSplash > 0.6f))
                {
                    s.LastSplash = now;
                    Splash(at, landing ? 1f : 0.6f);
                }
                if (landing && now - s.LastLandSound > 0.3f)
                {
                    s.LastLandSound = now;
                    // After a landing, the step sound waits 0.6 to 1 s so it doesn't sound over
                    // the thud.
                    s.NextStepSound = now + UnityEngine.Random.Range(0.6f, 1f);
                    PressSounds.Play(PressSounds.Kind.Landing, at);
                }
                else if (striding && now >= s.NextStepSound)
                {
                    s.NextStepSound = now + UnityEngine.Random.Range(0.8f, 1.3f);
                    PressSounds.Play(PressSounds.Kind.Step, at);
                }
            }
        }

        public void Splash(Vector3 pos, float size)
        {
            GameObject prefab = SplashPrefab();
            if (prefab == null) return;
            GameObject splash = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            splash.transform.localScale = Vector3.one * size;
            // Recolour every particle system in it; keep each one's own alpha.
            foreach (ParticleSystem ps in splash.GetComponentsInChildren<ParticleSystem>())
            {
                var main = ps.main;
                // Only the colour is taken from the juice tint; each system's own start alpha
                // stays.
                Color c = _juiceColor; c.a = main.startColor.color.a;
                main.startColor = new ParticleSystem.MinMaxGradient(c);
            }
        }

        /// Vanilla's mead splash effect.
        private static GameObject SplashPrefab()
        {
            if (!_splashLookedUp)
            {
                _splashLookedUp = true;
                _splashPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_MeadSplash");
            }
            return _splashPrefab;
        }

        private static Material PulpMaterial()
        {
            // Copies of the mead material are made once and shared by every vat that draws pulp or
            // juice.
            if (_pulpMat == null) _pulpMat = new Material(LiquidSource()) { name = "winemaking_press_pulp" };
            return _pulpMat;
        }

        private static Material JuiceMaterial()
        {
            if (_juiceMat == null) _juiceMat = new Material(LiquidSource()) { name = "winemaking_press_juice" };
            return _juiceMat;
        }

        /// The material of vanilla's mead in the tankard.
        private static Material LiquidSource()
        {
            return VesselItem.FindMaterial("Tankard", "mead");
        }

        private static readonly Dictionary<string, ClusterModel> ClusterModels = new Dictionary<string, ClusterModel>();

        /// The part of the item prefab that is the fruit: the drawn mesh with
        /// the most vertices, with its own materials. Cached by item id,
        /// including the nulls.
        private static ClusterModel ClusterFor(Fruit f)
        {
            // A null is cached as well, so a fruit with no model logs its warning only once.
            if (ClusterModels.TryGetValue(f.Id, out ClusterModel cached)) return cached;

            ClusterModel result = null;
            GameObject prefab = f.ItemPrefab;
            if (prefab != null)
            {
                // The biggest mesh that's drawn by something, not just a
                // MeshFilter on a mesh-less object.
                MeshFilter best = null;
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Filters with no mesh, or nothing drawing them, are skipped; of the rest the
                    // one with most vertices wins.
                    if (mf.sharedMesh == null || mr == null) continue;
                    if (best == null || mf.sharedMesh.vertexCount > best.sharedMesh.vertexCount) best = mf;
                }
                if (best != null)
                {
                    Transform t = best.transform;
                    Vector3 s = t.lossyScale;
                    Vector3 p = prefab.transform.lossyScale;
                    result = new ClusterModel
                    {
                        Mesh = best.sharedMesh,
                        Materials = best.GetComponent<MeshRenderer>().sharedMaterials,
                        // Divide out the prefab root's own scale, so the number in
                        // Fruit.ModelScale applies to the fruit part itself.
                        Scale = new Vector3(s.x / p.x, s.y / p.y, s.z / p.z),
                        Rotation = Quaternion.Inverse(prefab.transform.rotation) * t.rotation
                    };
                }
            }
            if (result == null) WinemakingPlugin.Log.LogWarning($"press: no model for fruit {f.Prefab}");
            ClusterModels[f.Id] = result;
            return result;
        }

        /// A copy of the vessel item's model, scaled up and without colliders.
        private static void SetupVesselModel(GameObject holder)
        {
            GameObject vesselPrefab = VesselItem.Prefab;
            if (vesselPrefab == null) return;
            Transform vesselModel = vesselPrefab.transform.Find(VesselItem.ModelName);
            if (vesselModel == null) return;

            GameObject model = UnityEngine.Object.Instantiate(vesselModel.gameObject, holder.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localScale = vesselModel.localScale * 1.6f;
            // Colliders are taken off the copy so the display model doesn't block players standing
            // in the vat.
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
        }

        /// Per-player state for whoever's standing in the pit.
        private sealed class Feet
        {
            public bool Has;
            public float LastY;
            public Vector3 LastPos;
            public float Speed;
            public float NextStepSound;
            /// <summary>
            /// Starting 10 s in the past lets the first splash and landing sound play at once.
            /// </summary>
            public float LastSplash = -10f;
            public float LastLandSound = -10f;
        }

        private readonly Dictionary<Player, Feet> _feet = new Dictionary<Player, Feet>();
    }
}
