/*
 * Builds the particle systems for the joke wines: fart puffs and rings, and firefly sparks, pairs
 * and a spiral. Two materials are cloned lazily from the vanilla Tankard prefab's particle
 * renderer and cached in static fields. One keeps the tankard's texture for sparks; the other gets
 * a generated soft round dot. Every Create method parents a new, stopped system under the given
 * transform and returns it, and none plays on awake, so the caller decides when to play it or emit
 * into it. The capacities and rates of the firefly systems come from FireflyTiers.
 */
using UnityEngine;

namespace Winemaking.Features.JokeWines
{
    /// <summary>
    /// Generated textures and tuned systems for the joke wines.
    /// </summary>
    internal static class JokeParticles
    {
        /// <summary>
        /// Cached clones. Both stay null while ObjectDB or the Tankard prefab is unavailable, and
        /// the next call tries again, so a system created too early gets a null material.
        /// </summary>
        private static Material _spark;
        private static Material _soft;

        /// <summary>
        /// Material of the vanilla tankard's particle renderer, used as the base
        /// for the joke wine materials.
        /// </summary>
        private static Material BaseMaterial()
        {
            // ObjectDB.instance is null before the object database exists, so each lookup step
            // falls through to null instead of throwing.
            GameObject source =
                ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Tankard") : null;
            ParticleSystemRenderer r =
                source != null ? source.GetComponent<ParticleSystemRenderer>() : null;
            return r != null ? r.sharedMaterial : null;
        }

        private static Material Spark()
        {
            if (_spark == null && BaseMaterial() != null)
            {
                // The copy keeps the base material's shader and texture and only renames it, so
                // sparks share the tankard's particle look without altering the shared original.
                _spark = new Material(BaseMaterial())
                {
                    name = "winemaking_firefly_spark"
                };
            }
            return _spark;
        }

        private static Material Soft()
        {
            if (_soft == null && BaseMaterial() != null)
            {
                // Same shader as the base, but the texture is replaced with the generated radial
                // dot so puffs read as soft blobs rather than sparks.
                _soft = new Material(BaseMaterial())
                {
                    name = "winemaking_fart_puff",
                    mainTexture = SoftDot()
                };
            }
            return _soft;
        }

        private static Texture2D SoftDot()
        {
            // Clamp wrapping stops the opposite edge of the texture from bleeding in when the
            // billboard's border is sampled.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "winemaking_soft_dot"
            };
            Color[] px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres map into -1..1, and r runs from 1 at the centre down to 0 at
                    // the unit circle. Alpha is r squared, for a softer falloff. Corner pixel
                    // (0,0): dx = dy = -0.96875, distance about 1.37, alpha 0. Edge pixel (0,16):
                    // distance about 0.969, r about 0.031, alpha about 0.001.
                    float dx = (x + 0.5f) / 32f * 2f - 1f;
                    float dy = (y + 0.5f) / 32f * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * 32 + x] = new Color(1f, 1f, 1f, r * r);
                }
            }
            tex.SetPixels(px);
            // Apply uploads the pixel array to the GPU; without it the texture would render with
            // its initial contents.
            tex.Apply();
            return tex;
        }

        private static ParticleSystem NewSystem(Transform parent, string name, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopping and clearing right after creation keeps the system idle while it is
            // configured. It also lets callers change main.duration, which Unity rejects while a
            // system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // AddComponent<ParticleSystem> brings its renderer along, so the renderer is fetched
            // here rather than added.
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// The colour keys are plain white, so the gradient only scales alpha, and the start
        /// colours set by callers pass through unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Fade(params GradientAlphaKey[] alpha)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alpha);
            return new ParticleSystem.MinMaxGradient(g);
        }

        /// <summary>
        /// Manual-emission system (burst or one-off) in the given simulation
        /// space: the pairs belong to the world, the spiral belongs to the source.
        /// </summary>
        private static ParticleSystem Manual(Transform parent, string name, Material mat,
            ParticleSystemSimulationSpace space, int max)
        {
            // Emission and shape are switched off, so particles appear only through explicit Emit
            // calls. They start at the system's origin unless the emit parameters place them
            // elsewhere.
            ParticleSystem ps = NewSystem(parent, name, mat);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.duration = 1f;
            m.simulationSpace = space;
            m.maxParticles = max;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;
            return ps;
        }

        /// <summary>Famous fart: a one-off cone cloud in world space.</summary>
        public static ParticleSystem CreatePuff(Transform parent)
        {
            // World simulation space leaves the cloud where it was emitted when the player moves
            // on. The small negative gravity makes it drift slowly upward.
            ParticleSystem ps = NewSystem(parent, "winemaking_fart_puff", Soft());
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.4f);
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.62f, 0.22f, 0.55f),
                new Color(0.72f, 0.68f, 0.3f, 0.45f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = -0.03f;
            m.maxParticles = 30;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 35f;
            sh.radius = 0.08f;
            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Size scales from 0.6 to 2.2 times the start size over each particle's life, so a
            // puff that starts at 0.3 grows from 0.18 to 0.66.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            // Alpha falls from 0.9 to 0.6 by 40 percent of life, then to zero. It multiplies the
            // start alpha of 0.45 to 0.55.
            c.color = Fade(
                new GradientAlphaKey(0.9f, 0f),
                new GradientAlphaKey(0.6f, 0.4f),
                new GradientAlphaKey(0f, 1f));
            return ps;
        }

        /// <summary>Famous fart: an expanding ring.</summary>
        public static ParticleSystem CreateRing(Transform parent)
        {
            ParticleSystem ps = NewSystem(parent, "winemaking_fart_ring", Soft());
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            // At 1.1 to 1.9 m/s over 0.4 to 0.7 s, each ring particle travels roughly 0.44 to 1.33
            // m before it vanishes.
            m.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 1.9f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.6f, 0.66f, 0.2f, 0.6f),
                new Color(0.78f, 0.72f, 0.28f, 0.5f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 12;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = 0.06f;
            // A thickness of 0 emits from the circle's edge only, so particles leave straight
            // outward and form a ring rather than a disc.
            sh.radiusThickness = 0f;
            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 1.8f));
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = Fade(
                new GradientAlphaKey(0.85f, 0f),
                new GradientAlphaKey(0f, 1f));
            return ps;
        }

        /// <summary>Firefly wine: sparks flying free around the player.</summary>
        public static ParticleSystem CreateSparks(Transform parent)
        {
            ParticleSystem ps = NewSystem(parent, "winemaking_firefly_sparks", Spark());
            // Lifts the emission sphere 1.1 m above the parent's origin.
            ps.transform.localPosition = Vector3.up * 1.1f;
            ParticleSystem.MainModule m = ps.main;
            // Loops but does not play on awake: the caller starts it, and it keeps emitting until
            // stopped.
            m.loop = true;
            m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.17f);
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.85f, 1f, 0.45f, 0.95f),
                new Color(1f, 0.9f, 0.35f, 0.9f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = -0.015f;
            // The first tier's values are the starting point. rateOverDistance adds sparks in
            // proportion to how far the emitter moves, so a moving player leaves a denser trail.
            m.maxParticles = FireflyTiers.Cap[0];
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = FireflyTiers.Rate[0];
            em.rateOverDistance = FireflyTiers.RatePerMeter[0];
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.75f;
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            // Sparks fade in to full over the first quarter of life, hold near 0.8 until 70
            // percent, then fade out.
            c.color = Fade(
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.25f),
                new GradientAlphaKey(0.8f, 0.7f),
                new GradientAlphaKey(0f, 1f));
            // Noise makes each spark wander instead of drifting in a straight line.
            ParticleSystem.NoiseModule n = ps.noise;
            n.enabled = true;
            n.strength = 0.25f;
            n.frequency = 0.6f;
            return ps;
        }

        /// <summary>Firefly wine, "pairs" tier: burst system for a pair of sparks.</summary>
        public static ParticleSystem CreatePairs(Transform parent)
        {
            // World space leaves each emitted pair where it was placed. Capacity is taken from
            // FireflyTiers.PairCap[2].
            ParticleSystem ps = Manual(parent, "winemaking_firefly_pairs", Spark(),
                ParticleSystemSimulationSpace.World, FireflyTiers.PairCap[2]);
            ParticleSystem.MainModule m = ps.main;
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.97f, 0.72f, 0.9f));
            m.startLifetime = 1.7f;
            m.startSize = 0.09f;
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            // Three peaks, at 8, 36 and 64 percent of life, with dips to 0.15 between them make
            // each spark blink. Over the fixed 1.7 s lifetime the peaks fall at about 0.14, 0.61
            // and 1.09 s.
            c.color = Fade(
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.08f),
                new GradientAlphaKey(0.15f, 0.22f),
                new GradientAlphaKey(1f, 0.36f),
                new GradientAlphaKey(0.15f, 0.5f),
                new GradientAlphaKey(1f, 0.64f),
                new GradientAlphaKey(0.25f, 0.8f),
                new GradientAlphaKey(0f, 1f));
            return ps;
        }

        /// <summary>Firefly wine, "spiral" tier: burst in LocalSpace so the helix turns with the source.</summary>
        public static ParticleSystem CreateSpiral(Transform parent)
        {
            // Local space keeps the helix attached to the source, so it turns and moves with it.
            // Capacity comes from FireflyTiers.SpiralCap[3].
            ParticleSystem ps = Manual(parent, "winemaking_firefly_spiral", Spark(),
                ParticleSystemSimulationSpace.Local, FireflyTiers.SpiralCap[3]);
            ps.transform.localPosition = Vector3.up * 0.15f;
            ParticleSystem.MainModule m = ps.main;
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.88f, 0.4f, 0.85f), new Color(0.9f, 1f, 0.5f, 0.85f));
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.11f);
            // With zero start speed, all motion comes from the velocity module: a steady 1.5 m/s
            // rise, an orbit around local Y and a slight outward push, which together trace the
            // helix. Over a 0.65 to 0.8 s life a spark rises about 1.0 to 1.2 m.
            m.startSpeed = 0f;
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            // The zero axes are still set explicitly as constants, because Unity requires all the
            // velocity curves to share one mode.
            v.x = new ParticleSystem.MinMaxCurve(0f);
            v.y = new ParticleSystem.MinMaxCurve(1.5f);
            v.z = new ParticleSystem.MinMaxCurve(0f);
            v.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            v.orbitalY = new ParticleSystem.MinMaxCurve(7f);
            v.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            v.radial = new ParticleSystem.MinMaxCurve(0.25f);
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = Fade(
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(0.7f, 0.6f),
                new GradientAlphaKey(0f, 1f));
            return ps;
        }
    }
}
