/*
 * Controls the placement ghost shown while planting a cutting. AfterUpdateGhost runs after
 * Player.UpdatePlacementGhost, which it reaches through reflection handles on private Player
 * members. It snaps the ghost to the nearest trellis slot, runs PlantingRules.Check, and writes
 * the result into the game's placement status and ghost validity. The chosen piece, trellis, slot
 * and result stay in static fields that StatusText reads to build the hover text. Clear resets the
 * piece and target when the ghost is not a planting piece, but it leaves Result unchanged.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.Planting
{
    /// <summary>
    /// Призрак посадки черенка: привязка к свободному слоту шпалеры и статус размещения.
    /// </summary>
    internal static class PlantingPreview
    {
        /// <summary>
        /// Slots count only if their XZ distance from the aim point is strictly below this value.
        /// </summary>
        public const float SnapRadius = 1.6f;

        public static PlantingPiece Piece;
        public static Trellis Target;
        public static int Slot = -1;
        public static PlantResult Result = PlantResult.NoTrellis;

        /// <summary>
        /// These member names must match the game's private fields and methods; AccessTools
        /// resolves them once, when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly MethodInfo SetGhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        private static readonly MethodInfo PieceRayTest = AccessTools.Method(typeof(Player), "PieceRayTest");
        internal static readonly MethodInfo UpdateGhost =
            AccessTools.Method(typeof(Player), "UpdatePlacementGhost");

        public static void Clear()
        {
            Piece = null;
            Slot = -1;
            Target = null;
        }

        /// <summary>Постфикс UpdatePlacementGhost: призрак ставится на слот шпалеры, а его статус
        /// переписывается результатом проверки посадки.</summary>
        public static void AfterUpdateGhost(Player player, bool flash)
        {
            var ghost = Ghost(player);
            var piece = ghost != null ? ghost.GetComponent<PlantingPiece>() : null;
            if (piece == null)
            {
                Clear();
                return;
            }

            Piece = piece;
            Target = null;
            Slot = -1;

            // Out parameters come back through this array. Only the first, the hit point, is read
            // below.
            var args = new object[] { null, null, null, null, null, true };
            if (!(bool)PieceRayTest.Invoke(player, args))
            {
                Result = PlantResult.NoTrellis;
                return;
            }

            var point = (Vector3)args[0];
            FindSlot(point, out var trellis, out var slot);

            if (trellis == null)
            {
                // When no slot is found, the ghost stays at the hit point and is marked NoTrellis.
                ghost.transform.position = point;
                Result = PlantResult.NoTrellis;
            }
            else
            {
                Target = trellis;
                Slot = slot;
                ghost.transform.position = trellis.SlotGround(slot);
                // The ghost turns to match the trellis's rotation.
                ghost.transform.rotation = trellis.transform.rotation;
                Result = PlantingRules.Check(trellis, slot, player.GetPlayerID(), flash);
            }

            // Activated even when invalid, so the player sees where planting fails.
            ghost.SetActive(true);
            // Written through the field reference, so the game's own placement status matches the
            // planting check.
            Status(player) = ToVanilla(Result);
            SetGhostValid.Invoke(player, new object[] { Result == PlantResult.Ok });
        }

        /// <summary>Ближайший свободный слот в радиусе привязки; если свободных нет — ближайший
        /// занятый.</summary>
        public static void FindSlot(Vector3 aim, out Trellis trellis, out int slot)
        {
            // Trellises farther than 3.1 m on the XZ plane are skipped before their slots are
            // checked. A free slot at 1.2 m beats a taken one at 0.3 m. If the only free slot is
            // at 1.7 m, which is outside the radius, the taken slot at 0.3 m is returned instead.
            trellis = null;
            slot = -1;

            float nearestFree = SnapRadius, nearestTaken = SnapRadius;
            Trellis takenTrellis = null;
            int takenSlot = -1;

            foreach (var candidate in Trellis.All)
            {
                if (!candidate.IsValid
                    || Utils.DistanceXZ(candidate.transform.position, aim) > 3.1f)
                {
                    continue;
                }

                for (var i = 0; i < VineSlotState.SlotCount; i++)
                {
                    var d = Utils.DistanceXZ(candidate.SlotBase(i), aim);
                    if (candidate.GetSlot(i).IsEmpty)
                    {
                        if (d < nearestFree)
                        {
                            nearestFree = d;
                            trellis = candidate;
                            slot = i;
                        }
                    }
                    else if (d < nearestTaken)
                    {
                        nearestTaken = d;
                        takenTrellis = candidate;
                        takenSlot = i;
                    }
                }
            }

            // Всё рядом занято — показать занятый слот, а не «вне шпалеры».
            if (trellis == null && takenTrellis != null)
            {
                trellis = takenTrellis;
                slot = takenSlot;
            }
        }

        /// <summary>
        /// Spacing and indoor results all become MoreSpace. Any result not listed here becomes
        /// Invalid.
        /// </summary>
        private static Player.PlacementStatus ToVanilla(PlantResult r)
        {
            switch (r)
            {
                case PlantResult.Ok:
                    return Player.PlacementStatus.Valid;
                case PlantResult.NotCultivated:
                    return Player.PlacementStatus.NeedCultivated;
                case PlantResult.PrivateZone:
                    return Player.PlacementStatus.PrivateZone;
                case PlantResult.NoBuildZone:
                    return Player.PlacementStatus.NoBuildZone;
                case PlantResult.NotInDungeon:
                    return Player.PlacementStatus.NotInDungeon;
                case PlantResult.InsideBuilding:
                case PlantResult.NoSpace:
                case PlantResult.VineTooClose:
                    return Player.PlacementStatus.MoreSpace;
                default:
                    return Player.PlacementStatus.Invalid;
            }
        }

        /// <summary>
        /// Returns an empty string when no planting piece is held. Otherwise it builds a variety
        /// line, the reason colored one way for Ok and another way for failures, and, when a slot
        /// is targeted, a biome line.
        /// </summary>
        public static string StatusText(Player player)
        {
            var v = Piece != null ? Piece.Variety : null;
            if (v == null)
            {
                return "";
            }

            var sb = new System.Text.StringBuilder();
            sb.Append($"$winemaking_planting_plant_{v.Id}");
            sb.Append(Result == PlantResult.Ok ? "\n<color=#90e070>" : "\n<color=#ff7060>")
                .Append(PlantingTexts.Reason(Result)).Append("</color>");

            if (Target != null && Slot >= 0)
            {
                // Биом определяется по месту посадки лозы.
                var p = Target.SlotGround(Slot);
                var biome = WorldGenerator.instance.GetBiome(p);
                var native = v.Biome.ToString().ToLower();
                sb.Append("\n<color=#cccccc>");
                // The native line shows the configured bonus. The foreign line names both the
                // actual biome and the native biome, lower-cased to form $biome_ tokens.
                sb.Append(VineSlotState.IsNativeAt(v, p)
                    ? Localization.instance.Localize("$winemaking_planting_preview_native", $"$biome_{native}", $"{PlantingConfig.For(v).NativeBiomeBonus.Value}")
                    : Localization.instance.Localize("$winemaking_planting_preview_foreign", $"$biome_{biome.ToString().ToLower()}", $"$biome_{native}"));
                sb.Append("</color>");
            }

            // A single Localize pass resolves every token in the text, including the variety line.
            return Localization.instance.Localize(sb.ToString());
        }
    }
}
