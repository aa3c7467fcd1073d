using HarmonyLib;
using UnityEngine;

namespace Winemaking.Features.Press
{
    /// <summary>Whether a player is trampling in barefoot.</summary>
    internal static class Barefoot
    {
        // The local player's equipped leg item; remote players are read from their ZDO.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");

        /// <summary>
        /// A null player counts as barefoot.
        /// </summary>
        public static bool WearsLegArmor(Player p)
        {
            if (p == null)
                return false;
            // The local player's leg slot is read directly, which is current before it reaches the
            // network.
            if (p == Player.m_localPlayer)
                return LegItem(p) != null;
            ZNetView nv = p.GetComponent<ZNetView>();
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            // A remote player with no ZDO, or a zero leg item hash, counts as barefoot.
            return zdo != null && zdo.GetInt(ZDOVars.s_legItem, 0) != 0;
        }
    }
}
