using System;
using Jotunn.Managers;
using UnityEngine;

namespace Winemaking.Core
{
    /// <summary>Piece icons rendered from the piece itself through Jotunn's RenderManager.</summary>
    internal static class PieceIcons
    {
        private const int Size = 128;

        /// <summary>
        /// The icon of the target seen from the given yaw and pitch (degrees), or null when the
        /// render fails, so the caller can fall back. The target may be an inactive staged copy;
        /// it is never destroyed here.
        /// </summary>
        public static Sprite Render(GameObject target, float yaw, float pitch)
        {
            if (target == null) return null;
            try
            {
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(target)
                {
                    Rotation = Quaternion.Euler(pitch, yaw, 0f),
                    Width = Size,
                    Height = Size,
                    UseCache = false,
                });
            }
            catch (Exception e)
            {
                WinemakingPlugin.Log.LogWarning($"icon of {target.name} not rendered: {e.Message}");
                return null;
            }
        }
    }
}
