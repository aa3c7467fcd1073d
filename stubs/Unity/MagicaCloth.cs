// Stand-in for MagicaCloth2, the cloth simulation the game's sails use: the cloth component with
// its serialized settings (the source renderers) and its process, which joins the team manager at
// Start and gets a team id; the team manager keeping each team's frame (the cloth's world position,
// updated each frame); and the wind zone, which keeps what it is given. Nothing is simulated.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    [Serializable]
    public class ClothSerializeData
    {
        public List<Renderer> sourceRenderers = new();
    }

    public class ClothProcess
    {
        public int TeamId;
    }

    public partial class MagicaCloth : MonoBehaviour
    {
        public ClothSerializeData SerializeData = new();
        [NonSerialized] public ClothProcess Process;

        public bool IsValid() => Process != null && MagicaManager.Team.ContainsTeamData(Process.TeamId);

        private void Start()
        {
            Process = new ClothProcess { TeamId = MagicaManager.Team.AddTeam() };
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (Process == null) return;
            Vector3 p = transform.position;
            MagicaManager.Team.centerDataArray.GetNativeArray()[Process.TeamId].frameWorldPosition = new Unity.Mathematics.float3(p.x, p.y, p.z);
        }

        private void OnDestroy()
        {
            if (Process != null) MagicaManager.Team.RemoveTeam(Process.TeamId);
        }
    }

    public static class MagicaManager
    {
        public static TeamManager Team { get; } = new();
    }

    public class TeamManager
    {
        public struct ClothCenterData
        {
            public Unity.Mathematics.float3 frameWorldPosition;
        }

        private readonly HashSet<int> _teams = new();
        /// <summary>Indexed by team id; id 0 is kept empty.</summary>
        public readonly ExSimpleNativeArray<ClothCenterData> centerDataArray = new();

        public TeamManager() => centerDataArray.Add(default);
        public bool IsValid() => centerDataArray.Count > 0;
        public bool ContainsTeamData(int teamId) => _teams.Contains(teamId);

        internal int AddTeam()
        {
            int id = centerDataArray.Add(default);
            _teams.Add(id);
            return id;
        }

        internal void RemoveTeam(int teamId) => _teams.Remove(teamId);
    }

    public class ExSimpleNativeArray<T> where T : struct
    {
        private T[] _items = new T[8];
        public int Count { get; private set; }

        public int Add(T item)
        {
            if (Count == _items.Length) Array.Resize(ref _items, Count * 2);
            _items[Count] = item;
            return Count++;
        }

        public T[] GetNativeArray() => _items;
    }

    public partial class MagicaWindZone : MonoBehaviour
    {
        public enum Mode { BoxDirection }

        public Mode mode;
        public Vector3 size = Vector3.one;
        public bool isAddition;
        public float turbulence = 1f;
        public float main = 5f;
        /// <summary>The wind's direction as last set, and whether it was given in local space.</summary>
        public Vector3 direction = Vector3.forward;
        public bool directionIsLocal;

        public void SetWindDirection(Vector3 dir, bool local = false)
        {
            direction = dir;
            directionIsLocal = local;
        }
    }
}
