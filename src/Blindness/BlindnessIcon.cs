/*
 * Loads the blindness icon once from a PNG embedded in the assembly and caches it as a sprite with
 * a centered pivot. On a headless instance, or when the resource is missing or not a readable PNG,
 * it returns null and caches nothing, so a later call tries again.
 */
using System.IO;
using Jotunn.Utils;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Blindness
{
    /// <summary>The icon of the wine blindness, loaded once from an embedded PNG.</summary>
    internal static class BlindnessIcon
    {
        public const string Resource = "Winemaking.Icons.blindness.png";
        private static Sprite _sprite;

        public static Sprite Load()
        {
            // Headless instances never load it, so this returns null there.
            if (_sprite != null || Visuals.IsHeadless) return _sprite;
            using (Stream stream = typeof(BlindnessIcon).Assembly.GetManifestResourceStream(Resource))
            {
                if (stream == null)
                {
                    WinemakingPlugin.Log.LogError("blindness: embedded icon " + Resource + " not found");
                    return null;
                }
                var bytes = new byte[stream.Length];
                int offset = 0;
                // A single Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                // The 2x2 size is only a starting size; loading the image resizes the texture.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Winemaking_blindness_icon" };
                if (!AssetUtils.LoadImage(tex, bytes))
                {
                    WinemakingPlugin.Log.LogError("blindness: icon " + Resource + " is not a readable PNG");
                    return null;
                }
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                _sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                _sprite.name = "Winemaking_blindness";
            }
            return _sprite;
        }
    }
}
