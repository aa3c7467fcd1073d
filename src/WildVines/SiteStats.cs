using System.Collections.Generic;
using UnityEngine;

namespace Winemaking.Features.WildVines
{
    /// <summary>Per-site result of the siting pass: the roll, how many spots were offered and which checks rejected the rest.</summary>
    internal sealed class SiteRecord
    {
        public string Location;
        public string Rule;
        public Vector2s Zone;
        public Vector3 Position;
        public ZoneSystem.SpawnMode Mode;
        public float Roll;
        public int Requested;
        public int Candidates;
        public int Valid;
        /// <summary>Non-null when the location was on this rule's list but couldn't be processed (already-present vines).</summary>
        public string Skipped;
        /// <summary>
        /// Keyed by reject reason with a count per reason.
        /// </summary>
        public Dictionary<string, int> Rejects = new();
        public readonly List<VinePlacement> Placed = new();
    }

    internal sealed class SiteStats
    {
        public readonly List<SiteRecord> Records = new();
        /// <summary>
        /// Capped near 20000 records; the oldest is dropped first, so memory stays bounded over
        /// long sessions.
        /// </summary>
        public void Add(SiteRecord r) { if (Records.Count > 20000) Records.RemoveAt(0); Records.Add(r); }
    }
}
