/*
 * Data carriers for one planning pass: the site given to the planner, each chosen spot, and the
 * counts and reject tallies that come back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Winemaking.Features.WildVines
{
    internal sealed class SiteContext
    {
        public string LocationName;
        public Vector2s Zone;
        public Vector3 Center;
        public float Radius;
        public bool ClearArea;
        public List<GameObject> Objects = new();
        private HashSet<GameObject> _set;
        /// <summary>
        /// Built from Objects on first access and then kept, so objects added to Objects afterwards
        /// are not in the set.
        /// </summary>
        public HashSet<GameObject> ObjectSet => _set ??= new HashSet<GameObject>(Objects);
    }

    internal sealed class VinePlacement
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public VineStyle Style;
        public string Anchor;
        public float Score;
    }

    internal sealed class PlanResult
    {
        public int Candidates, Valid;
        public readonly List<VinePlacement> Placements = new();
        public readonly Dictionary<string, int> Rejects = new();

        /// <summary>
        /// Example: rejecting "slope" twice leaves Rejects["slope"] at 2.
        /// </summary>
        public void Reject(string reason) => Rejects[reason] = Rejects.TryGetValue(reason, out int n) ? n + 1 : 1;
    }
}
