/*
 * Gives one side of a trellis its hover box and its use handling. When the trellis refreshes,
 * SetStage sizes a BoxCollider to the vine's stage. Hover text and presses of the use keys are
 * passed on to the parent Trellis and to PlantingClient.
 */
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Planting
{
    /// <summary>
    /// The collider and hover for one side of a trellis, slot 0 or 1.
    /// The vine art is built under the trellis root, not under this object.
    /// </summary>
    public class VineSlot : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Must be the slot number, 0 or 1; Trellis.Awake stores each child in its slot array under
        /// this value.
        /// </summary>
        public int Index;

        private Trellis _trellis;
        private BoxCollider _collider;

        private Trellis Trellis
        {
            get
            {
                // Looked up lazily and then cached; GetComponentInParent also checks this object
                // itself.
                if (_trellis == null) _trellis = GetComponentInParent<Trellis>();
                return _trellis;
            }
        }

        private void Awake()
        {
            _collider = GetComponent<BoxCollider>();
        }

        /// <summary>Sizes the hover box to the vine's stage; an empty slot has no collider.</summary>
        internal void SetStage(VineStage stage)
        {
            // SetStage can run before this object's Awake, for example while it is still inactive,
            // so the collider is fetched here as well.
            if (_collider == null) _collider = GetComponent<BoxCollider>();

            // Larger stages center their box 0.25 toward the slot's side, while a cutting is
            // centered at the full SlotOffset; for slot 0 that is -0.25 against -0.35.
            float z = Trellis.Side(Index) * 0.25f;
            switch (stage)
            {
                case VineStage.Cutting:
                    _collider.center = new Vector3(0f, 0.35f, Trellis.Side(Index) * Trellis.SlotOffset);
                    _collider.size = new Vector3(0.7f, 0.7f, 0.45f);
                    break;
                case VineStage.Young:
                    _collider.center = new Vector3(0f, 0.65f, z);
                    _collider.size = new Vector3(1.2f, 1.3f, 0.45f);
                    break;
                case VineStage.Ripe:
                case VineStage.Harvested:
                    _collider.center = new Vector3(0f, 0.95f, z);
                    _collider.size = new Vector3(1.8f, 1.8f, 0.45f);
                    break;
            }
            // Empty matches no case, so the box keeps its last size but is disabled.
            _collider.enabled = stage != VineStage.Empty;
        }

        // ---- Interactable ----

        public string GetHoverText()
        {
            if (Trellis == null)
                return "";
            return Trellis.GetSlotHoverText(Index);
        }

        /// <summary>The tooltip's title: the trellis's name.</summary>
        public string GetHoverName()
        {
            if (Trellis == null)
                return "";
            return Trellis.GetHoverName();
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, or a user other than the local player, does nothing; the alt flag
            // picks the alternate use in PlantingClient.
            if (hold || Trellis == null || user != Player.m_localPlayer) return false;
            return PlantingClient.Interact(Trellis, Index, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Using items on a slot is never accepted.
            return false;
        }
    }
}
