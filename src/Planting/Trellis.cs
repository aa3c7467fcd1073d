/*
 * Keeps up to two grapevines on one networked trellis, with each vine's state stored in the
 * trellis's own ZDO through VineSlotState and the vine's stage worked out from the world clock
 * instead of being stored. Planting and vine-action RPCs are handled only on the ZDO owner. The
 * owner checks the sender's avatar, writes the new slot state, spawns any drops and replies
 * through PlantingNet.SendResult. Every frame, Update calls Refresh when the ZDO's data revision
 * has changed or one second has passed. Refresh compares a short key for each slot with the last
 * key it built, and only rebuilds the slot collider, vine art and effects when that key differs. A
 * static list holds each trellis on this host that had a ZDO at Awake, so VineNear can check vine
 * spacing. VineSlot children forward their per-slot hover and use to this class.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Grapes;

namespace Winemaking.Features.Planting
{
    /// <summary>
    /// A grapevine trellis with a vine slot on either side of the wire. The vines'
    /// state lives in the trellis's own ZDO, a handful of keys per side.
    /// </summary>
    public class Trellis : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Distance along the trellis's local z axis from the wire to each slot's base: slot 0 sits
        /// at -0.35 and slot 1 at +0.35.
        /// </summary>
        public const float SlotOffset = 0.35f;
        /// <summary>
        /// Upper limit on the straight-line (3D) distance from the sender's avatar to the slot's
        /// ground point for a plant request to be accepted.
        /// </summary>
        public const float MaxPlantDistance = 10f;
        /// <summary>
        /// The same limit for harvest, prune and dig-up requests.
        /// </summary>
        public const float MaxActionDistance = 8f;

        /// <summary>
        /// Both names are registered against this object's ZNetView in Awake, so callers must send
        /// arguments of exactly the registered parameter types.
        /// </summary>
        internal const string RpcPlant = "Winemaking_TrellisPlant";
        internal const string RpcAction = "Winemaking_TrellisAction";

        private ZNetView _nview;
        private VineSlot[] _slots;
        /// <summary>
        /// Time.time after which Update forces a Refresh; every Refresh sets it one second ahead.
        /// </summary>
        private float _nextRefresh;

        // Last ZDO revision refreshed for, so a remote state change (the owner
        // plants while we're looking at it) refreshes at once instead of
        // waiting for the timer.
        private uint _revision;
        // False until the first Refresh has built every slot's visuals, so
        // building the initial state is never mistaken for a state change.
        private bool _built;

        // The object's ZDO owner as of the last Update, so ownership changes get logged.
        private long _owner;

        internal ZNetView NView
        {
            get { return _nview; }
        }

        internal bool IsValid
        {
            // False before network setup or once the ZDO is gone; most members then return early
            // or hand back empty or default values.
            get { return _nview != null && _nview.IsValid(); }
        }

        /// <summary>Slot 0 hangs off one side of the wire and slot 1 off the other.</summary>
        internal static int Side(int slot)
        {
            // Any value other than 0 maps to +1, so slot 1 is on the positive local z side.
            return slot == 0 ? -1 : 1;
        }

        // ---- Awake/Start ----

        private void Awake()
        {
            // Each slot child is stored under its own Index field, so Index must be 0 or 1; a slot
            // with no matching child stays null, and Refresh skips null slots.
            _nview = GetComponent<ZNetView>();

            // Wire the slot children by index rather than doing a search at runtime.
            _slots = new VineSlot[VineSlotState.SlotCount];
            // The true argument also collects inactive children.
            foreach (VineSlot slot in GetComponentsInChildren<VineSlot>(true))
                _slots[slot.Index] = slot;

            // A trellis without a ZDO is never added to All and gets no RPC handlers and no
            // destroy hook.
            if (_nview == null || _nview.GetZDO() == null)
                return;

            All.Add(this);

            _nview.Register<int, string, bool, long>(RpcPlant, RPC_Plant);
            _nview.Register<int, int>(RpcAction, RPC_Action);

            var wear = GetComponent<WearNTear>();
            // Hooked so that destroying the piece runs OnDestroyed, which clears the vines and
            // returns refundable cuttings.
            if (wear != null) wear.m_onDestroyed += OnDestroyed;
        }

        private void Start()
        {
            // First build of the visuals; _built is still false, so no change effect plays.
            if (IsValid) Refresh();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        // Stages advance with time, without any RPC, so the slots are re-checked
        // every second; a ZDO revision change (a remote plant or harvest)
        // refreshes at once.
        private void Update()
        {
            if (!IsValid)
                return;

            long owner = _nview.GetZDO().GetOwner();
            // Used only for logging; ownership does not change anything else here.
            if (owner != _owner)
            {
                WinemakingPlugin.Log.LogInfo("planting: trellis " + _nview.GetZDO().m_uid
                    + " owner " + _owner + " -> " + owner + " (me " + ZDOMan.GetSessionID() + ")");
                _owner = owner;
            }

            // DataRevision changes whenever the ZDO's data changes, for example after a remote
            // write. Comparing it with the value saved by the last Refresh picks up another peer's
            // plant or harvest at once.
            if (_nview.GetZDO().DataRevision != _revision || Time.time >= _nextRefresh)
                Refresh();
        }

        // ---- query API for VineSlot ----

        internal VineSlotState GetSlot(int slot)
        {
            // A default state has a null Variety, so it reads as empty and StageAt returns Empty.
            if (!IsValid) return default(VineSlotState);

            return VineSlotState.Read(_nview.GetZDO(), slot);
        }

        internal VineStage GetStage(int slot)
        {
            return GetSlot(slot).StageAt(VineSlotState.Now);
        }

        /// <summary>World position of a slot's base, at the trellis's own height.</summary>
        internal Vector3 SlotBase(int slot)
        {
            // For slot 0 this gives local (0, 0, -0.35); for slot 1 it gives (0, 0, 0.35). It is
            // then turned into world space with the trellis's position, rotation and scale.
            Vector3 local = new Vector3(0f, 0f, Side(slot) * SlotOffset);
            return transform.TransformPoint(local);
        }

        /// <summary>The slot's base moved onto the terrain, where the ground is within
        /// 1.5 m of the trellis's own height.</summary>
        internal Vector3 SlotGround(int slot)
        {
            Vector3 p = SlotBase(slot);
            float ground;
            // If the terrain is 1.5 m or more from the trellis height, for example on a raised
            // floor, the trellis height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out ground)
                && Mathf.Abs(ground - p.y) < 1.5f)
                p.y = ground;
            return p;
        }

        // ---- per-host registry ----

        internal static readonly List<Trellis> All = new List<Trellis>();

        /// <summary>
        /// Linear scan over every registered trellis and both of its slots. Empty slots are
        /// ignored, distance is horizontal only and is measured from SlotBase, and except lets a
        /// trellis leave itself out.
        /// </summary>
        internal static bool VineNear(Vector3 p, float dist, Trellis except)
        {
            foreach (Trellis t in All)
            {
                if (t == except || !t.IsValid) continue;
                for (int i = 0; i < VineSlotState.SlotCount; i++)
                    if (!t.GetSlot(i).IsEmpty && Utils.DistanceXZ(t.SlotBase(i), p) < dist)
                        return true;
            }
            return false;
        }

        // ---- RPC handlers (runs on owner only) ----

        private void RPC_Plant(long sender, int slot, string varietyId, bool refundable, long request)
        {
            // Non-owners return without replying, so only the owner both writes the state and
            // sends the result.
            if (!_nview.IsOwner())
                return;

            Sender who;
            PlantResult result = ValidatePlant(sender, slot, varietyId, out who);
            if (result == PlantResult.Ok)
            {
                GrapeVariety v = GrapeVariety.ById(varietyId);
                // ZNet world time in ticks, the same clock that StageAt and SecondsToRipe use.
                long now = VineSlotState.Now;
                // Decided once, at planting, from the slot's ground position; `Native`
                // then travels with the vine.
                bool native = VineSlotState.IsNativeAt(v, SlotGround(slot));

                // RipeTime is the first-harvest delay converted to ticks. For example, 2 days with
                // an 1800 s day give 2 × 1800 × 10,000,000 = 36,000,000,000 ticks after now.
                // Matured false marks the first growth, during which StageAt reports Cutting, then
                // Young.
                VineSlotState state = new VineSlotState
                {
                    Variety = v.Id,
                    PlantTime = now,
                    RipeTime = now + VineSlotState.DaysToTicks(PlantingConfig.For(v).FirstHarvestDays.Value),
                    Matured = false,
                    Yield = PlantingConfig.YieldFor(v, native),
                    Native = native,
                    Refundable = refundable,
                    Planter = who.PlayerId,
                    Request = request,
                };

                // Writing the ZDO changes its revision, so other peers' Update picks up the
                // change; the Refresh below updates this peer right away.
                VineSlotState.Write(_nview.GetZDO(), slot, state);
                WinemakingPlugin.Log.LogInfo("planting: " + Describe(slot) + " planted by " + who.Name
                    + " (peer " + sender + ", request " + request + "): " + state);
                Refresh();
            }
            else
            {
                WinemakingPlugin.Log.LogInfo("planting: " + Describe(slot) + " plant " + varietyId
                    + " from peer " + sender + " rejected: " + result);
            }

            // Always report back, so a waiting client never hangs on its pending request
            PlantingNet.SendResult(sender, request, VineAction.Plant, result, 0, varietyId);
        }

        /// <summary>
        /// The checks run in order, and the first failure is what gets reported: slot out of range
        /// gives NoTrellis, then an unknown variety, then no avatar found or avatar too far, and
        /// only then PlantingRules.Check.
        /// </summary>
        private PlantResult ValidatePlant(long sender, int slot, string varietyId, out Sender who)
        {
            // `sender` is only the runtime peer id; the checks use the sender's avatar.
            who = FindSender(sender);
            if (slot < 0 || slot >= VineSlotState.SlotCount)
                return PlantResult.NoTrellis;
            if (GrapeVariety.ById(varietyId) == null)
                return PlantResult.UnknownVariety;
            // A sender whose avatar cannot be found reports TooFar, the same as one standing too
            // far away.
            if (!who.Found ||
                Vector3.Distance(who.Position, SlotGround(slot)) > MaxPlantDistance)
                return PlantResult.TooFar;

            return PlantingRules.Check(this, slot, who.PlayerId, false);
        }

        /// <summary>
        /// actionId is cast without a range check; a value that is not a handled action falls to
        /// the default branch in Execute and reports NothingThere.
        /// </summary>
        private void RPC_Action(long sender, int actionId, int slot)
        {
            if (!_nview.IsOwner()) return;

            VineAction action = (VineAction)actionId;

            Sender who;
            PlantResult result = ValidateAction(sender, slot, out who);
            int amount = 0;
            // The slot is read only when validation passed; otherwise before stays default, and
            // its null Variety is sent as "".
            VineSlotState before = (result == PlantResult.Ok) ? GetSlot(slot) : default(VineSlotState);
            if (result == PlantResult.Ok)
                result = Execute(action, slot, before, who, out amount);

            WinemakingPlugin.Log.LogInfo("planting: " + Describe(slot) + " " + action + " from peer " + sender
                + ": " + result + " (amount " + amount + ")");

            // Actions send request id 0, unlike planting, which echoes the client's request id.
            PlantingNet.SendResult(sender, 0, action, result, amount, before.Variety ?? "");
        }

        /// <summary>
        /// Checks run in order: slot out of range gives NothingThere, then no avatar found or too
        /// far gives TooFar, then lack of access at the slot ground gives PrivateZone, and only an
        /// occupied slot passes as Ok.
        /// </summary>
        private PlantResult ValidateAction(long sender, int slot, out Sender who)
        {
            // `sender` is only the runtime peer id; the checks use the sender's avatar.
            who = FindSender(sender);
            if (slot < 0 || slot >= VineSlotState.SlotCount)
                return PlantResult.NothingThere;
            if (!who.Found ||
                Vector3.Distance(who.Position, SlotGround(slot)) > MaxActionDistance)
                return PlantResult.TooFar;
            if (!PlantingRules.HasAccess(SlotGround(slot), who.PlayerId, false))
                return PlantResult.PrivateZone;
            if (!GetSlot(slot).IsEmpty)
                return PlantResult.Ok;

            return PlantResult.NothingThere;
        }

        /// <summary>
        /// state is the snapshot read before validation passed. The fruit and cutting prefabs are
        /// looked up by the variety id, and the drop point is worked out once for all drops.
        /// </summary>
        private PlantResult Execute(VineAction action, int slot, VineSlotState state,
            Sender who, out int amount)
        {
            amount = 0;

            GrapeVariety v = state.GetVariety();
            if (v == null)
                return PlantResult.NothingThere;

            long now = VineSlotState.Now;
            // Ripe means now has reached RipeTime, whether it is the first growth or a regrowth.
            bool ripe = state.StageAt(now) == VineStage.Ripe;

            GameObject fruit = GrapeItems.Grapes[v.Id].ItemPrefab;
            GameObject cutting = GrapeItems.Cuttings[v.Id].ItemPrefab;
            Vector3 drop = DropPoint(slot, who.Position);

            switch (action)
            {
                case VineAction.Harvest:
                    if (!ripe) return PlantResult.NotRipe;
                    // The slot is rescheduled before anything drops, so the ZDO already shows the
                    // regrowing vine when the items appear.
                    Reschedule(slot, state, v, now);
                    amount = ScaleDrops(fruit, state.Yield);
                    Drop(fruit, amount, drop);
                    return PlantResult.Ok;

                case VineAction.Prune:
                    if (!ripe) return PlantResult.NotRipe;
                    Reschedule(slot, state, v, now);
                    // Pruning yields a cutting and half the bunches
                    amount = ScaleDrops(fruit, state.Yield / 2);
                    Drop(cutting, 1, drop);
                    Drop(fruit, amount, drop);
                    return PlantResult.Ok;

                // Digging up has no stage check, so it works at any stage. The refund, when there
                // is one, is a single unscaled cutting.
                case VineAction.DigUp:
                    VineSlotState.Clear(_nview.GetZDO(), slot);
                    if (state.Refundable)
                    {
                        amount = 1;
                        Drop(cutting, 1, drop);
                    }
                    Refresh();
                    return PlantResult.Ok;

                default:
                    return PlantResult.NothingThere;
            }
        }

        /// <summary>Leaves the vine in place and schedules its next harvest.</summary>
        private void Reschedule(int slot, VineSlotState state, GrapeVariety v, long now)
        {
            // state is a struct copy, so these changes only last through the Write below. With
            // Matured set, StageAt reports Harvested until the new RipeTime, then Ripe again.
            state.Matured = true;
            state.RipeTime = now + VineSlotState.DaysToTicks(PlantingConfig.For(v).RegrowDays.Value);
            // The yield is worked out again from the current config and the Native flag stored at
            // planting.
            state.Yield = PlantingConfig.YieldFor(v, state.Native);
            VineSlotState.Write(_nview.GetZDO(), slot, state);
            Refresh();
        }

        // ---- destruction ----

        private void OnDestroyed()
        {
            if (!IsValid || !_nview.IsOwner()) return;   // some other peer owns it; it'll clean up

            int returned = 0;
            // Each occupied slot is cleared; a refundable one also drops one cutting 0.6 m above
            // its ground point. A slot whose variety no longer resolves is cleared with no refund.
            for (int i = 0; i < VineSlotState.SlotCount; i++)
            {
                VineSlotState s = GetSlot(i);
                if (s.IsEmpty) continue;
                VineSlotState.Clear(_nview.GetZDO(), i);
                GrapeVariety v = s.GetVariety();
                if (s.Refundable && v != null)
                {
                    Drop(GrapeItems.Cuttings[v.Id].ItemPrefab, 1,
                        SlotGround(i) + Vector3.up * 0.6f);
                    returned++;
                }
            }
            WinemakingPlugin.Log.LogInfo("planting: trellis " + _nview.GetZDO().m_uid
                + " destroyed, returned " + returned + " cutting(s)");
        }

        // ---- helpers ----

        private static int ScaleDrops(GameObject item, int amount)
        {
            // Zero or negative amounts give 0; without a Game instance the amount is returned
            // unscaled.
            if (amount <= 0) return 0;
            return Game.instance != null ? Game.instance.ScaleDrops(item, amount) : amount;
        }

        /// <summary>
        /// Drops land 0.9 m above the slot ground, moved horizontally toward the player by at most
        /// 0.8 m. With the player 3 m east the offset is 0.8 m east; with the player 0.5 m east it
        /// is 0.5 m east.
        /// </summary>
        private Vector3 DropPoint(int slot, Vector3 player)
        {
            Vector3 ground = SlotGround(slot);
            Vector3 dir = player - ground;
            dir.y = 0f;
            return ground + Vector3.up * 0.9f + Vector3.ClampMagnitude(dir, 0.8f);
        }

        /// <summary>
        /// Spawns one stack of the whole amount, up to 0.15 m off the target point horizontally,
        /// with a random yaw and a 3 m/s upward push.
        /// </summary>
        private static void Drop(GameObject prefab, int amount, Vector3 at)
        {
            if (amount <= 0) return;
            Vector2 jitter = UnityEngine.Random.insideUnitCircle * 0.15f;
            GameObject go = UnityEngine.Object.Instantiate(prefab,
                at + new Vector3(jitter.x, 0f, jitter.y),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ItemDrop item = go.GetComponent<ItemDrop>();
            item.SetStack(amount);
            ItemDrop.OnCreateNew(item, false);
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null)
                body.linearVelocity = Vector3.up * 3f;
        }

        /// <summary>
        /// First looks for a loaded Player whose ZDO is owned by the sender's peer id. Otherwise it
        /// reads the peer's character ZDO. If both fail, it returns a default Sender with Found
        /// false, which the validators report as TooFar.
        /// </summary>
        internal static Sender FindSender(long sender)
        {
            // The sender's own loaded avatar, found by the owner of its ZDO.
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView pv = p.GetComponent<ZNetView>();
                if (pv != null && pv.IsValid() && pv.GetZDO().GetOwner() == sender)
                    return new Sender
                    {
                        Found = true,
                        Position = p.transform.position,
                        PlayerId = p.GetPlayerID(),
                        Name = p.GetPlayerName()
                    };
            }

            // ...or their avatar ZDO, through the peer's character id, when the
            // avatar is not loaded near this peer.
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            ZDO avatar = peer != null && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (avatar != null)
                return new Sender
                {
                    Found = true,
                    Position = avatar.GetPosition(),
                    PlayerId = avatar.GetLong(ZDOVars.s_playerID, 0L),
                    Name = peer.m_playerName
                };

            return default(Sender);
        }

        private string Describe(int slot)
        {
            return "trellis " + _nview.GetZDO().m_uid + " slot " + slot;
        }

        // ---- visuals ----

        internal void Refresh()
        {
            // The timer is set before the validity check, so an invalid trellis retries at most
            // once a second.
            _nextRefresh = Time.time + 1f;
            if (!IsValid) return;
            _revision = _nview.GetZDO().DataRevision;

            long now = VineSlotState.Now;
            for (int i = 0; i < VineSlotState.SlotCount; i++)
            {
                VineSlotState s = GetSlot(i);
                VineStage stage = s.StageAt(now);
                // The key has the form id|Stage|yield, for example "id|Ripe|4". The yield is
                // included only when the vine is ripe, so yield changes on an unripe vine cause no
                // rebuild. An empty slot gives "".
                string key = stage == VineStage.Empty ? "" :
                    s.Variety + "|" + stage + "|" + (stage == VineStage.Ripe ? s.Yield : 0);
                // The keys start out null, so on the first Refresh even an empty slot's "" counts
                // as new; that runs SetStage(Empty) and disables its collider.
                if (key == _visualKeys[i]) continue;   // same as last build — skip
                // Read from the previous key before it is overwritten, for the change effect
                // below.
                VineStage old = ParseStage(_visualKeys[i]);
                _visualKeys[i] = key;
                if (_slots[i] != null) _slots[i].SetStage(stage);
                // The slot collider is still updated on a headless host; only the art and the
                // effects are skipped.
                if (Visuals.IsHeadless) continue;   // server builds no visuals

                if (_visuals[i] != null)
                {
                    // Destroy takes effect only after the current frame, so the old art is
                    // deactivated first to hide it right away.
                    _visuals[i].SetActive(false);
                    _visuals[i].name += "_old";
                    Destroy(_visuals[i]);
                    _visuals[i] = null;
                }
                if (stage != VineStage.Empty)
                    _visuals[i] = VineVisuals.Build(transform, s.GetVariety(), stage, Side(i), s.Yield,
                        SlotGround(i).y - transform.position.y);

                if (_built) PlayChangeEffect(i, old, stage);   // not on the first build — nothing changed
            }
            _built = true;
        }

        /// <summary>The stage from a stored visual key; keys that don't parse
        /// read as empty.</summary>
        private static VineStage ParseStage(string key)
        {
            if (string.IsNullOrEmpty(key)) return VineStage.Empty;
            string[] parts = key.Split('|');
            VineStage stage;
            // Keys have the form variety|stage|yield, so the stage is the second field.
            return parts.Length > 1 && Enum.TryParse(parts[1], out stage)
                ? stage : VineStage.Empty;
        }

        private void PlayChangeEffect(int slot, VineStage before, VineStage after)
        {
            Vector3 at = SlotGround(slot);
            // Going from empty to planted, or from planted to empty, plays the plant effect. Going
            // from Ripe to Harvested, from either a harvest or a prune, plays the pick effect 1 m
            // up. Other changes, such as Cutting to Young or Harvested to Ripe, play nothing.
            if ((before == VineStage.Empty) != (after == VineStage.Empty))
            {
                PlantingPrefabs.PlantEffect?.Create(at, Quaternion.identity, null, 1f, -1);
                return;
            }
            if (before == VineStage.Ripe && after == VineStage.Harvested)
                PlantingPrefabs.PickEffect?.Create(at + Vector3.up * 1f, Quaternion.identity, null, 1f, -1);
        }

        // ---- hover ----

        public string GetHoverName()
        {
            return Localization.instance.Localize("$winemaking_planting_trellis");
        }

        /// <summary>
        /// Hover on the trellis itself: both sides, the one nearest the camera first.
        /// </summary>
        public string GetHoverText()
        {
            if (!IsValid)
                return "";

            StringBuilder sb = new StringBuilder();
            sb.Append("$winemaking_planting_trellis");
            // With no camera the trellis's own position is used; its local z is 0, which NearSlot
            // maps to slot 1.
            Vector3 origin = GameCamera.instance != null ? GameCamera.instance.transform.position : transform.position;
            int near = NearSlot(origin);
            // The near side is listed first, then the other one; 1 - near relies on there being
            // exactly two slots.
            foreach (int side in new int[] { near, 1 - near })
            {
                sb.Append("\n").Append(side == near ? "$winemaking_planting_side_near" : "$winemaking_planting_side_far")
                  .Append(": ");
                VineSlotState s = GetSlot(side);
                sb.Append(s.IsEmpty
                    ? "$winemaking_planting_side_empty"
                    : VineToken(s.GetVariety()) + " — " + StageText(s, VineSlotState.Now));
            }
            sb.Append("\n<color=#aaaaaa>$winemaking_planting_trellis_hint</color>");
            return Localization.instance.Localize(sb.ToString());
        }

        /// <summary>The slot whose side of the wire the viewer is standing at, along the
        /// trellis's own z axis.</summary>
        internal int NearSlot(Vector3 viewer)
        {
            // A viewer at local z -2 gets slot 0, which matches Side(0) = -1; z = 0 and above give
            // slot 1.
            return transform.InverseTransformPoint(viewer).z < 0f ? 0 : 1;
        }

        internal static string VineToken(GrapeVariety v)
        {
            // A localization token, so the name follows the player's language.
            return v != null ? "$winemaking_planting_vine_" + v.Id : "?";
        }

        internal static string StageText(VineSlotState s, long now)
        {
            // Empty, and any stage not listed, gives an empty string.
            switch (s.StageAt(now))
            {
                case VineStage.Cutting: return "$winemaking_planting_stage_cutting";
                case VineStage.Young: return "$winemaking_planting_stage_young";
                case VineStage.Ripe: return "$winemaking_planting_stage_ripe";
                case VineStage.Harvested: return "$winemaking_planting_stage_harvested";
                default: return "";
            }
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Hover for one specific slot
        /// </summary>
        internal string GetSlotHoverText(int slot)
        {
            if (!IsValid)
                return "";

            VineSlotState s = GetSlot(slot);
            GrapeVariety v = s.GetVariety();
            // An empty slot, or one whose variety no longer resolves, shows the whole-trellis
            // hover instead.
            if (v == null)
                return GetHoverText();

            long now = VineSlotState.Now;
            VineStage stage = s.StageAt(now);

            var sb = new StringBuilder();
            sb.Append(VineToken(v))
                .Append(" (").Append(StageText(s, now)).Append(")");

            // Worked out for every stage; a ripe vine gives 0 seconds, though the ripe branch does
            // not show it.
            string time = PlantingTexts.FormatGameTime(s.SecondsToRipe(now));
            string alt = PlantingTexts.AltUseKey();

            switch (stage)
            {
                case VineStage.Ripe:
                    sb.Append("\n").Append(Localization.instance.Localize(
                        "$winemaking_planting_ripe_bunches", new[] { s.Yield.ToString() }));
                    sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] $winemaking_planting_harvest");
                    sb.Append("\n[<color=yellow><b>").Append(alt).Append("</b></color>] ")
                        .Append(Localization.instance.Localize("$winemaking_planting_prune", new[] { (s.Yield / 2).ToString() }));
                    break;
                case VineStage.Harvested:
                    sb.Append("\n").Append(Localization.instance.Localize(
                        "$winemaking_planting_regrows_in", new[] { time }));
                    break;
                default:
                    sb.Append("\n").Append(Localization.instance.Localize(
                        "$winemaking_planting_first_harvest_in", new[] { time }));
                    break;
            }

            if (s.Native)
            {
                sb.Append("\n<color=#b8d890>").Append(Localization.instance.Localize(
                    "$winemaking_planting_native_bonus",
                    new[] { "$biome_" + v.Biome.ToString().ToLower(), PlantingConfig.For(v).NativeBiomeBonus.Value.ToString() }))
                    .Append("</color>");
            }

            // Dig-up sits on the alt-use key, armed by a first press. A ripe vine's
            // alt-use is pruning instead.
            if (stage != VineStage.Ripe)
            {
                bool armed = PlantingClient.IsDigUpArmed(this, slot);
                // A non-refundable vine always shows the free dig-up text, whether or not it is
                // armed.
                string dig = !s.Refundable ? "$winemaking_planting_digup_free"
                    : (armed ? "$winemaking_planting_digup_confirm" : "$winemaking_planting_digup");
                sb.Append("\n[<color=yellow><b>").Append(alt).Append("</b></color>] ")
                    .Append(armed ? "<color=orange>" + dig + "</color>" : dig);
            }

            // Localize resolves every $ token in the assembled string, including $KEY_Use and the
            // side and stage tokens.
            return Localization.instance.Localize(sb.ToString());
        }

        // What each slot is currently showing, and the key it was built from.
        private readonly GameObject[] _visuals = new GameObject[VineSlotState.SlotCount];
        /// <summary>
        /// Both arrays are indexed by slot; the keys start out null, and the visuals are null while
        /// a slot is empty or on a headless host.
        /// </summary>
        private readonly string[] _visualKeys = new string[VineSlotState.SlotCount];

        /// <summary>
        /// The default value has Found false, a zero position and player id, and a null name.
        /// </summary>
        internal struct Sender
        {
            public bool Found;
            public Vector3 Position;
            public long PlayerId;
            public string Name;
        }
    }
}
