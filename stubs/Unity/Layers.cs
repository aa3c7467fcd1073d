// Stand-in for UnityEngine.LayerMask: the layer names of the project's settings, by index.
using System;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        /// <summary>The project's layers: Unity's own first, then the game's that the plug-in names.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "piece", "piece_nonsolid", "terrain", "static_solid", "Default_small", "vehicle",
        };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
    }
}
