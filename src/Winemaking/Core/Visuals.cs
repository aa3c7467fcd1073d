using System;
using System.Collections.Generic;
using UnityEngine;

namespace Winemaking.Core;

/// Our pieces are built from meshes and materials of the vanilla ones: the
/// silhouettes and the shading are the game's own, only the colors and the
/// textures are ours.
internal static class Visuals {
    /// <summary>
    /// A dedicated server has no graphics device, so no texture can be read back there.
    /// </summary>
    public static bool IsHeadless => SystemInfo.graphicsDeviceType ==
        UnityEngine.Rendering.GraphicsDeviceType.Null;

    static readonly Dictionary<string, Material> BerryMaterials = new();

    public static Material BerryMaterial(GrapeVariety v, Material vanillaBerry) {
        // Cached by variety id only: the first vanilla material passed wins for that variety.
        if (BerryMaterials.TryGetValue(v.Id, out var cached)) return cached;
        var m = Recolored(vanillaBerry, v.BerryHue, v.BerrySaturation,
            v.BerryValueRange, $"winemaking_berry_{v.Id}");
        return BerryMaterials[v.Id] = m;
    }

    /// Copies the whole material and recolors its main texture: hue and
    /// saturation are the variety's, the texture's value is mapped into
    /// the value range. Without graphics the texture stays vanilla.
    public static Material Recolored(Material source, float hue,
        float saturation, Vector2 valueRange, string name) {
        var target = new Material(source) { name = name };
        if (!IsHeadless && source.mainTexture != null) {
            var copy = CopyReadable(source.mainTexture);
            var pixels = copy.GetPixels();
            for (int i = 0; i < pixels.Length; i++) {
                // Only the value of each pixel is kept; hue and saturation are replaced.
                Color.RGBToHSV(pixels[i], out _, out _, out var value);
                // gamma keeps the middle tones as wine instead of everything
                // collapsing into the darkest red
                var c = Color.HSVToRGB(hue, saturation,
                    Mathf.Lerp(valueRange.x, valueRange.y, Mathf.Pow(value, 0.8f)));
                c.a = pixels[i].a;
                pixels[i] = c;
            }
            copy.SetPixels(pixels);
            copy.Apply();
            copy.name = name + "_d";
            target.mainTexture = copy;
        }
        // White base colour so the recoloured texture shows unchanged.
        if (target.HasProperty("_Color")) target.SetColor("_Color", Color.white);
        return target;
    }

    /// Like `source`, but with its `_Color` replaced by the tint.
    public static Material Tinted(Material source, Color tint, string name) {
        var target = new Material(source) { name = name };
        if (target.HasProperty("_Color")) target.SetColor("_Color", tint);
        return target;
    }

    /// Each of the renderers gets its materials mapped through the function;
    /// a null result keeps the original. Particle renderers are left out.
    public static void ReplaceMaterials(GameObject root,
        Func<Material, Material> map) {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) {
            // Particle materials stay as they are.
            if (renderer is ParticleSystemRenderer) continue;
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != null) materials[i] = map(materials[i]) ?? materials[i];
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Blits through a temporary render target because the source texture need not be CPU-readable.
    /// </summary>
    private static Texture2D CopyReadable(Texture src) {
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
        copy.filterMode = src.filterMode;
        copy.wrapMode = src.wrapMode;
        copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        copy.Apply();
        // The active render target is restored before release so other rendering is undisturbed.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);
        return copy;
    }
}
