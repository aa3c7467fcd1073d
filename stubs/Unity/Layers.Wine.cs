// Stand-in for UnityEngine.LayerMask: layer indices by name. Unity's own layers keep their
// indices; any other name gets the next free user layer, the same one every time it is asked for.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        private static readonly List<string> Names = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = Names.IndexOf(layerName);
            if (i >= 0) return i;
            if (Names.Count >= 32) return -1;
            Names.Add(layerName);
            return Names.Count - 1;
        }
    }
}
