/*
 * Carries trellis actions between the local client and the server. PlantingNet registers one
 * routed RPC whose reply holds a request id, action, result code, amount and variety id, and it
 * passes the decoded reply to PlantingClient.OnResult. PlantingClient records a pending planting
 * request before invoking the trellis plant RPC and matches replies by request id. It returns the
 * cutting when a planting is rejected, and Tick expires requests with no reply after eight
 * seconds, first checking the slot's ZDO for the request id. Harvest, prune and a two-press dig-up
 * go through the trellis action RPC. All of this shares the static Pending list and the dig-up
 * arming fields.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.Planting
{
    /// <summary>
    /// Ответ сервера на действие со шпалерой: request-id, действие, код результата, количество и сорт.
    /// </summary>
    internal static class PlantingNet
    {
        /// <summary>
        /// Both ends must use this exact name for the routed RPC to match.
        /// </summary>
        public const string RpcResult = "Winemaking_PlantingResult";

        public static void Register()
        {
            // If ZRoutedRpc.instance is still null, registration is skipped without any error.
            ZRoutedRpc.instance?.Register<long, int, int, int, string>(RpcResult, OnResult);
        }

        public static void SendResult(long peer, long request, VineAction action, PlantResult code,
            int amount, string variety)
        {
            // The enums travel as ints, and a null variety is sent as an empty string.
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RpcResult, request, (int)action, (int)code, amount, variety ?? "");
        }

        /// <summary>
        /// The sender id is ignored. OnResult accepts a null variety when the id does not resolve.
        /// </summary>
        private static void OnResult(long sender, long request, int action, int code, int amount, string variety)
        {
            PlantingClient.OnResult(request, (VineAction)action, (PlantResult)code, amount,
                GrapeVariety.ById(variety));
        }
    }

    internal static class PlantingClient
    {
        /// <summary>
        /// Measured in Time.time seconds, against PendingPlant.SentAt.
        /// </summary>
        private const float ResponseTimeout = 8f;

        /// <summary>
        /// One planting request waiting for the server's reply. Refundable records whether a
        /// cutting can be handed back if the request fails.
        /// </summary>
        private sealed class PendingPlant
        {
            public ZDOID Trellis;
            public int Slot;
            public GrapeVariety Variety;
            public bool Refundable;
            public long Request;
            public float SentAt;

            /// <summary>Заявка ещё отправляется (идёт вызов RPC).</summary>
            public bool Dispatching;

            /// <summary>Ответ на заявку уже пришёл.</summary>
            public bool Resolved;

            /// <summary>Код пришедшего ответа.</summary>
            public PlantResult Code;
        }

        /// <summary>
        /// Requests are found by request id, not by position. Tick walks the list backwards so that
        /// RemoveAt does not skip entries.
        /// </summary>
        private static readonly List<PendingPlant> Pending = new List<PendingPlant>();
        private static float _nextTick;
        private static ZDOID _digUpTrellis = ZDOID.None;
        private static int _digUpSlot = -1;
        /// <summary>
        /// With a start value of -100, Time.time minus this is at least 100, far past the 4-second
        /// window, so nothing is armed at startup.
        /// </summary>
        private static float _digUpArmedAt = -100f;

        internal static int PendingCount => Pending.Count;
        /// <summary>
        /// Set to the id of the newest request made by RequestPlant.
        /// </summary>
        internal static long LastRequestId { get; private set; }

        public static bool RequestPlant(Player player, Trellis trellis, int slot, GrapeVariety v)
        {
            var cuttingName = GrapeItems.Cuttings[v.Id].ItemDrop.m_itemData.m_shared.m_name;
            // No refund is promised when the NoBuildCost global key is set or when the player
            // holds no cutting of this variety.
            var refundable = !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)
                && player.GetInventory().CountItems(cuttingName) > 0;

            // Заявка заводится до RPC: ответ может прийти раньше, чем InvokeRPC вернёт управление.
            var p = new PendingPlant
            {
                Trellis = trellis.NView.GetZDO().m_uid,
                Slot = slot,
                Variety = v,
                Refundable = refundable,
                Request = NewRequestId(),
                SentAt = Time.time,
                Dispatching = true
            };
            Pending.Add(p);
            LastRequestId = p.Request;

            // Sends the slot, the variety id, the refund flag and the request id, so the server
            // can report back under the same id.
            trellis.NView.InvokeRPC(Trellis.RpcPlant, slot, v.Id, refundable, p.Request);
            // From here on, OnResult removes the request itself and handles the refund.
            p.Dispatching = false;

            // Ответ пришёл, пока заявка отправлялась: решение — по коду пришедшего ответа.
            if (p.Resolved)
            {
                Pending.Remove(p);
                return p.Code == PlantResult.Ok;
            }

            // Reports success while the reply is still outstanding. A later rejection arrives
            // through OnResult, and a missing reply is handled by Tick.
            return true;
        }

        private static long NewRequestId()
        {
            // XORs two random positive ints, one shifted left by 31 bits. The zero check
            // guarantees the id is never 0.
            var id = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 31) ^ UnityEngine.Random.Range(1, int.MaxValue);
            return id != 0L ? id : 1L;
        }

        /// <summary>
        /// Plant replies are matched to pending requests. Other actions only show messages, which
        /// need a local player.
        /// </summary>
        internal static void OnResult(long request, VineAction action, PlantResult code, int amount, GrapeVariety v)
        {
            var player = Player.m_localPlayer;

            if (action == VineAction.Plant)
            {
                var p = Pending.Find(x => x.Request == request);
                // A reply for a request no longer in Pending, for example one already expired by
                // Tick, is dropped.
                if (p == null)
                {
                    return;
                }
                p.Resolved = true;
                p.Code = code;

                if (code != PlantResult.Ok)
                {
                    Message(PlantingTexts.Reason(code));
                }

                // Заявку, которая ещё отправляется, снимает RequestPlant.
                if (!p.Dispatching)
                {
                    Pending.Remove(p);

                    if (code != PlantResult.Ok)
                    {
                        Refund(p);
                    }
                }
                return;
            }

            if (player == null)
            {
                return;
            }

            if (code != PlantResult.Ok)
            {
                Message(PlantingTexts.Reason(code));
                return;
            }

            // When the variety does not resolve, both names are empty, and TopLeft then skips the
            // inventory check.
            var grapeName = v != null ? GrapeItems.Grapes[v.Id].ItemDrop.m_itemData.m_shared.m_name : "";
            var cuttingName = v != null ? GrapeItems.Cuttings[v.Id].ItemDrop.m_itemData.m_shared.m_name : "";

            switch (action)
            {
                case VineAction.Harvest:
                    // Harvesting and pruning raise the Farming skill; digging up does not.
                    player.RaiseSkill(Skills.SkillType.Farming);
                    TopLeft(Localization.instance.Localize("$winemaking_planting_msg_harvested",
                        $"{grapeName} ×{amount}"), grapeName, amount);
                    break;
                case VineAction.Prune:
                    player.RaiseSkill(Skills.SkillType.Farming);
                    // With amount 2 this reads "cutting ×1, grape ×2". With 0 only the cutting is
                    // listed, and the inventory check is made for one cutting.
                    TopLeft(Localization.instance.Localize("$winemaking_planting_msg_pruned",
                        cuttingName + " ×1" + (amount > 0 ? $", {grapeName} ×{amount}" : "")), cuttingName, 1);
                    break;
                case VineAction.DigUp:
                    // A positive amount picks the dugup token; otherwise dugup_free is used. The
                    // same amount drives the inventory check.
                    TopLeft(Localization.instance.Localize(amount > 0 ? "$winemaking_planting_msg_dugup" : "$winemaking_planting_msg_dugup_free",
                        cuttingName + " ×1"), cuttingName, amount);
                    break;
            }
        }

        /// <summary>
        /// Expects a local player; OnResult checks for one before calling this.
        /// </summary>
        private static void TopLeft(string text, string itemName, int amount)
        {
            var p = Player.m_localPlayer;
            p.Message(MessageHud.MessageType.TopLeft, text);

            // Shows the inventory-full message when another `amount` of the named item would not
            // fit.
            if (amount > 0 && !string.IsNullOrEmpty(itemName) && !CanFit(p.GetInventory(), itemName, amount))
            {
                Message("$winemaking_planting_msg_inventory_full");
            }
        }

        /// <summary>
        /// Finds the prefab for a shared name by scanning the grapes and cuttings of every variety.
        /// Names that match nothing count as fitting.
        /// </summary>
        private static bool CanFit(Inventory inv, string sharedName, int amount)
        {
            foreach (var variety in GrapeVariety.All)
            {
                foreach (var item in new[] { GrapeItems.Grapes[variety.Id], GrapeItems.Cuttings[variety.Id] })
                {
                    if (item.ItemDrop.m_itemData.m_shared.m_name == sharedName)
                    {
                        return inv.CanAddItem(item.ItemPrefab, amount);
                    }
                }
            }
            return true;
        }

        private static void Refund(PendingPlant p)
        {
            var player = Player.m_localPlayer;
            // Does nothing for requests made without a cutting in the inventory or when there is
            // no local player.
            if (!p.Refundable || player == null)
            {
                return;
            }

            var prefab = GrapeItems.Cuttings[p.Variety.Id].ItemPrefab;
            // Returns exactly one cutting. If the inventory rejects it, one cutting is spawned a
            // metre above the player instead.
            if (!player.GetInventory().AddItem(prefab, 1))
            {
                // Инвентарь полон — черенок падает на землю рядом с игроком.
                var drop = UnityEngine.Object.Instantiate(prefab, player.transform.position + Vector3.up,
                    Quaternion.identity);
                ItemDrop.OnCreateNew(drop.GetComponent<ItemDrop>());
            }

            WinemakingPlugin.Log.LogInfo($"planting: request {p.Request} rejected ({p.Code}), cutting {p.Variety.Id} returned");
        }

        public static void Tick()
        {
            // Runs its check at most once every 0.5 seconds, and returns at once when nothing is
            // pending.
            if (Pending.Count == 0 || Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + 0.5f;

            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                var p = Pending[i];
                // For example, a request sent at 10.0 s is kept at 17.9 s and expires at 18.0 s.
                if (Time.time - p.SentAt < ResponseTimeout)
                {
                    continue;
                }
                Pending.RemoveAt(i);

                // Ответ не пришёл: осела ли посадка, показывает ZDO слота.
                var zdo = ZDOMan.instance?.GetZDO(p.Trellis);
                // If the slot's stored request id equals this one, the planting took hold on the
                // server, so no refund is made. If the ZDO is not loaded, the request counts as
                // unanswered.
                if (zdo != null && VineSlotState.Read(zdo, p.Slot).Request == p.Request)
                {
                    WinemakingPlugin.Log.LogInfo($"planting: request {p.Request} confirmed from ZDO after timeout");
                    continue;
                }

                // Setting the code here makes Refund's log line show NoResponse.
                p.Code = PlantResult.NoResponse;
                Message(PlantingTexts.Reason(PlantResult.NoResponse));
                Refund(p);
            }
        }

        /// <summary>Взаимодействие со слотом: сбор, подрезка или выкапывание лозы.</summary>
        public static bool Interact(Trellis trellis, int slot, bool alt)
        {
            // Returns false whenever nothing is sent. Pressing normally on a ripe vine harvests
            // it, and the alternate press on a ripe vine prunes it.
            if (Player.m_localPlayer == null || !trellis.IsValid)
            {
                return false;
            }

            var state = trellis.GetSlot(slot);
            if (state.IsEmpty)
            {
                return false;
            }

            // Checks ward access at the slot's ground point with radius 0, and shows a message on
            // failure.
            if (!PrivateArea.CheckAccess(trellis.SlotGround(slot), 0f, true, false))
            {
                Message(PlantingTexts.Reason(PlantResult.PrivateZone));
                return false;
            }

            var stage = state.StageAt(VineSlotState.Now);

            if (!alt)
            {
                if (stage != VineStage.Ripe)
                {
                    Message(PlantingTexts.Reason(PlantResult.NotRipe));
                    return false;
                }
                return Send(trellis, VineAction.Harvest, slot);
            }

            if (stage == VineStage.Ripe)
            {
                return Send(trellis, VineAction.Prune, slot);
            }

            // Выкапывание — вторым нажатием: первое взводит подтверждение.
            if (!IsDigUpArmed(trellis, slot))
            {
                _digUpTrellis = trellis.NView.GetZDO().m_uid;
                _digUpSlot = slot;
                _digUpArmedAt = Time.time;
                Message("$winemaking_planting_digup_confirm");
                return false;
            }

            // Disarming here means the next dig-up needs a fresh confirmation press.
            _digUpSlot = -1;
            return Send(trellis, VineAction.DigUp, slot);
        }

        internal static bool IsDigUpArmed(Trellis trellis, int slot)
        {
            // The trellis is matched by its ZDO id, so a different trellis with the same slot
            // index is not armed.
            return _digUpSlot == slot && trellis.IsValid && trellis.NView.GetZDO().m_uid == _digUpTrellis &&
                   Time.time - _digUpArmedAt < DigUpConfirmWindow;
        }

        /// <summary>
        /// Returns true as soon as the RPC is invoked. The result arrives later through OnResult.
        /// </summary>
        public static bool Send(Trellis trellis, VineAction action, int slot)
        {
            trellis.NView.InvokeRPC(Trellis.RpcAction, (int)action, slot);
            return true;
        }

        private const float DigUpConfirmWindow = 4f;

        private static void Message(string text)
        {
            // Localizes the token and shows it in the center of the screen; it does nothing when
            // there is no local player.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Localization.instance.Localize(text));
        }
    }
}
