using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Winemaking.Core;

namespace Winemaking.Features.Press
{
    // The fruit vat: a crafting station you stand in. Fruit is added to the press
    // across several sessions; with a full batch, pressing starts — walk back and
    // forth through the vat and the work fills it. At 100% the vessel appears.
    //
    // Everything lives in the piece's own ZDO (see PressSnapshot). Only the owner
    // of the ZDO simulates and writes the batch; other peers report their walking
    // or ask for ownership through RPCs.
    internal sealed class PressVat : MonoBehaviour, Hoverable, Interactable
    {
        internal const string RpcRequest = "WM_PressRequest";
        internal const string RpcResponse = "WM_PressResponse";
        internal const string RpcWork = "WM_PressWork";

        internal static int WorkAccepted;
        internal static int WorkRejected;
        internal static string LastWorkReject = "";

        internal const float MaxUseDistance = 6f;
        internal const float BucketSeconds = 2f;
        internal const float PositionTolerance = 0.6f;
        internal const float GrassClearance = 1.3f;

        internal static readonly List<PressVat> Instances = new List<PressVat>();

        // ---- which keys other storage mods skip ----
        // MergeUpgradeChest (MUC) leaves an instance alone when its ZDO carries
        // Piece.zdoKeyNoCombine ("MUC_Ignore"); Crafty Boxes excludes containers
        // whose ZDO has "AzuCraftyBoxes_NoCrafty".
        private static readonly int KeyMucIgnore = "MUC_Ignore".GetStableHashCode();
        private static readonly int KeyNoCrafty = "AzuCraftyBoxes_NoCrafty".GetStableHashCode();

        private static readonly Func<Container, bool> ContainerLoad =
            AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"), null, true);

        // ---- local state ----
        private ZNetView _nview;
        private Piece _piece;
        private WearNTear _wnt;
        private Collider _floor;
        private PressVisual _visual;
        private Container _container;      // the additive inputs (Jotunn, "Store fruit")
        private Inventory _slots;          // its inventory, used directly by the menu
        private bool _slotsChanged;        // it was changed from outside (take/add/drop), not by me
        private readonly PressMotion _motion = new PressMotion();
        private PressSnapshot _snap = new PressSnapshot();
        /// <summary>
        /// MaxValue never matches a real revision, so the first Refresh always reads.
        /// </summary>
        private uint _seenRevision = uint.MaxValue;
        private string _visualKey;
        private bool _loggedBadBatch;

        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();

        internal ZNetView NetView { get { return _nview; } }
        internal PressVisual Visual { get { return _visual; } }
        internal PressMotion Motion { get { return _motion; } }
        internal Container Container { get { return _container; } }
        internal bool IsOwner { get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); } }

        // in use by someone's open press window: only that session may cap the
        // run, never a neighbour standing on the trough
        private bool _inUse;
        internal bool InUse { get { return _inUse; } }

        // The Container's inventory, but never null while the vat is ready: the
        // component may not be awake yet when the UI (or the state below) asks,
        // so it is looked up again on demand and starts tracking changes lazily.
        internal Inventory Slots { get { HookSlots(); return _slots; } }

        // The shared, cached view (refreshed automatically when the ZDO data
        // revision changes; see Refresh).
        internal PressSnapshot State { get { Refresh(false); return _snap; } }

        // The raw live read, for code that wants to see the data exactly now.
        internal PressSnapshot Now
        {
            // Without a valid view this returns a default snapshot instead of null.
            get { return _nview != null && _nview.IsValid() ? PressSnapshot.Read(_nview.GetZDO(), Slots) : new PressSnapshot(); }
        }

        // ------------------------------------------------------------------ awake

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a ZDO, such as a ghost placement preview, the component turns itself off and
            // Update never runs.
            if (_nview == null || _nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }

            _piece = GetComponent<Piece>();
            _wnt = GetComponent<WearNTear>();
            _container = GetComponentInChildren<Container>(true);
            Transform floor = transform.Find("colliders/floor");
            _floor = floor != null ? floor.GetComponent<Collider>() : null;

            _nview.Register<bool>(RpcRequest, RPC_Request);
            _nview.Register<bool>(RpcResponse, RPC_Response);
            _nview.Register<long, float, float>(RpcWork, RPC_Work);

            if (_wnt != null)
            {
                _wnt.m_onDestroyed += OnDestroyed;
            }

            if (!Visuals.IsHeadless)
            {
                _visual = new PressVisual(transform);
            }

            Instances.Add(this);
            Refresh(true);
            ResetGrass();
        }

        // The Container's inventory is created when the component wakes up, which
        // may be after this Awake (and may appear/disappear with the zone). Track
        // it from any code path that needs it.
        private void HookSlots()
        {
            if (_slots != null || _container == null)
            {
                return;
            }
            Inventory inv = _container.GetInventory();
            if (inv == null)
            {
                return;
            }
            _slots = inv;
            _slots.m_onChanged += OnSlotsChanged;
            PressInventory.Register(_slots, this);
            // Marks the first inventory as changed so the next Refresh reads it.
            _slotsChanged = true;
        }

        private void OnSlotsChanged()
        {
            _slotsChanged = true;
        }

        private void OnDestroy()
        {
            // Grass is reset only for an instance that was registered, which means Awake finished.
            if (Instances.Remove(this))
            {
                ResetGrass();
            }
            if (_slots != null)
            {
                _slots.m_onChanged -= OnSlotsChanged;
                PressInventory.Unregister(_slots);
            }
        }

        // ----------------------------------------------------------------- data

        private void Refresh(bool force)
        {
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            HookSlots();

            // Both the ZDO revision and slot changes trigger a re-read. Slot edits do not move
            // DataRevision.
            if (!force && !_slotsChanged && zdo.DataRevision == _seenRevision)
            {
                return;
            }
            _seenRevision = zdo.DataRevision;
            _slotsChanged = false;

            _snap = PressSnapshot.Read(zdo, _slots);

            string key = _snap.VisualKey();
            // The visual is rebuilt only when its key changes, which keeps re-reads cheap.
            if (_visual != null && (force || key != _visualKey))
            {
                _visualKey = key;
                _visual.Apply(_snap);
            }
        }

        // ---------------------------------------------------------------- update

        private void Update()
        {
            if (!_nview.IsValid())
            {
                return;
            }
            HookSlots();

            if (_nview.IsOwner())
            {
                // the markers go on first: other mods can pull this piece's
                // container contents into their own storage, so the markers
                // have to be in place already
                MarkForOtherMods(_nview.GetZDO());
                Migrate();
            }
            else if (_inUse)
            {
                // ownership moved to someone else: whatever local session this
                // vat had is no longer authoritative
                _inUse = false;
            }

            Refresh(false);
            if (_visual != null)
            {
                _visual.Tick(Time.deltaTime);
            }

            ProcessPending();

            // The walking is driven by the local player's own inputs, so only
            // the player standing in the vat does the work; the reports go to
            // whoever owns the ZDO.
            Player local = Player.m_localPlayer;
            // Motion resets whenever this peer has no local player or the run is not Pressing, so
            // no stale distance is carried into a new run.
            if (local != null && _snap.Phase == PressPhase.Pressing)
            {
                _motion.Tick(this, local, Time.deltaTime);
            }
            else
            {
                _motion.Reset();
            }
        }

        // ------------------------------------------------------ data protection

        // Keys other mods use to leave a piece alone while they tidy up "extra"
        // containers.
        //   MUC_Ignore        Upgrade Merge Chest      (Piece.zdoKeyNoCombine)
        //   AzuCraftyBoxes_NoCrafty  Crafty Boxes     (ZdoNoCrafty.Key)
        private static void MarkForOtherMods(ZDO zdo)
        {
            if (!zdo.GetBool(KeyMucIgnore))
            {
                zdo.Set(KeyMucIgnore, true);
            }
            if (!zdo.GetBool(KeyNoCrafty))
            {
                zdo.Set(KeyNoCrafty, true);
            }
        }

        // The container's Inventory is a separate object from the ZNetView
        // inventory stream: writing straight to its ZDO "items" key changes no
        // DataRevision, so the container never notices and still lists what was
        // there when it opened. Load() replaces m_inventory outright and fires
        // onChanged, so it works for both the empty and the refilled case.
        internal static void Reload(Container c)
        {
            if (c != null && c.GetInventory() != null)
            {
                ContainerLoad(c);
            }
        }

        private void ReloadSlots()
        {
            Reload(_container);
        }

        // ------------------------------------------------------------ walking path

        // The piece's origin.
        internal Vector3 Center
        {
            get { return transform.position; }
        }

        internal Vector3 FloorPoint
        {
            get { return transform.TransformPoint(new Vector3(0f, PressGeometry.FloorY, 0f)); }
        }

        // The useful work zone is walkable only: no work accepted outside the
        // piece's walking heights.
        internal bool InWorkZone(Vector3 worldPos, float tolerance)
        {
            Vector3 local = transform.InverseTransformPoint(worldPos);
            Vector2 flat = new Vector2(local.x, local.z);
            // The vat radius is 1.6, and the height runs from -0.15 to 2.75. The tolerance widens
            // each bound; with PositionTolerance 0.6 that gives radius 2.2 and height -0.75 to
            // 3.35.
            return flat.magnitude <= 1.5999999f + tolerance && local.y >= -0.15f - tolerance && local.y <= 2.75f + tolerance;
        }

        internal bool IsFloorCollider(Collider c)
        {
            return c != null && c == _floor;
        }

        // The ground the piece covers: a disc around the vat plus a strip along
        // the local z axis.
        internal bool CoversGround(Vector3 worldPoint)
        {
            Vector3 local = transform.InverseTransformPoint(worldPoint);
            if (local.y < -1.5f || local.y > 1.5f)
            {
                return false;
            }
            // The disc radius is the 1.6 vat radius plus 1.65 of margin, 3.25 in all. The strip is
            // 0.85 to either side of x and runs from z 0 to 4.15.
            if (new Vector2(local.x, local.z).magnitude < PressGeometry.WorkRadius + 1.65f)
            {
                return true;
            }
            return Mathf.Abs(local.x) < 0.55f + 0.3f && local.z > 0f && local.z < 4.15f;
        }

        // Sweep grass aside on the ground around the vat.
        // Headless dedicated server: everything visual is skipped — see
        // Winemaking.Core.Visuals, the single switch (particles, materials,
        // textures, sounds).
        private void ResetGrass()
        {
            if (!Visuals.IsHeadless && ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(transform.position, 3.75f);
            }
        }

        // ----------------------------------------------------------- hover

        public string GetHoverName()
        {
            return _piece != null ? _piece.m_name : "$winemaking_press_piece";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return "";
            }

            PressSnapshot s = State;
            Localization loc = Localization.instance;
            var sb = new System.Text.StringBuilder();
            sb.Append(loc.Localize(GetHoverName()));

            foreach (string line in StatusLines(s))
            {
                sb.Append('\n').Append(line);
            }

            if (s.Phase != PressPhase.Pressing)
            {
                sb.Append('\n').Append(loc.Localize("[<color=yellow><b>$KEY_Use</b></color>] $winemaking_press_open"));
            }
            if (s.CanLoad && s.Room > 0)
            {
                sb.Append('\n').Append(loc.Localize("[<color=yellow><b>1-8</b></color>] $winemaking_press_useitem"));
            }
            if (!s.IsEmpty)
            {
                sb.Append('\n').Append(loc.Localize("<color=#ffa040>$winemaking_press_noremove</color>"));
            }

            return sb.ToString();
        }

        // Status block of the hover text: the filling, the fruit names, the run
        // with its resolved numbers, or the finished message.
        internal static List<string> StatusLines(PressSnapshot s)
        {
            Localization loc = Localization.instance;
            var lines = new List<string>();
            switch (s.Phase)
            {
                case PressPhase.Empty:
                    lines.Add(loc.Localize("$winemaking_press_state_empty"));
                    lines.Add(loc.Localize("$winemaking_press_startat"));
                    break;
                case PressPhase.Loading:
                    lines.Add(loc.Localize("$winemaking_press_state_loading") + ": "
                        + loc.Localize("$winemaking_press_fruits", s.Total.ToString(), PressRules.Capacity.ToString()));
                    if (s.AdditiveTotal > 0)
                    {
                        lines.Add(loc.Localize("$winemaking_press_additives", s.AdditiveTotal.ToString()));
                    }
                    if (s.Foreign.Count > 0)
                    {
                        lines.Add("<color=#ffa040>" + loc.Localize("$winemaking_press_foreign", ForeignText(s)) + "</color>");
                    }
                    else if (!PressRules.IsBatchSize(s.Total))
                    {
                        lines.Add(loc.Localize("$winemaking_press_startat"));
                    }
                    else if (s.AdditiveProblem != AdditiveProblem.None)
                    {
                        lines.Add("<color=#ffa040>" + AdditiveProblemText(s) + "</color>");
                    }
                    else
                    {
                        lines.Add(loc.Localize("$winemaking_press_canstart", PressConfig.PortionsFor(s.Total).ToString()));
                    }
                    break;
                case PressPhase.Pressing:
                    lines.Add(loc.Localize("$winemaking_press_progress",
                        Mathf.FloorToInt(s.Progress * 100f).ToString(),
                        Mathf.FloorToInt(s.Work).ToString(),
                        Mathf.RoundToInt(s.Required).ToString()));
                    lines.Add(loc.Localize("$winemaking_press_portions", s.Portions.ToString()));
                    lines.Add(loc.Localize(s.BadData
                        ? "<color=#ffa040>$winemaking_press_msg_baddata</color>"
                        : "<color=#aaaaaa>$winemaking_press_howto</color>"));
                    break;
                case PressPhase.Done:
                    lines.Add(loc.Localize("$winemaking_press_state_done"));
                    lines.Add(loc.Localize("$winemaking_press_portions", s.Portions.ToString()));
                    break;
            }
            return lines;
        }

        // The additive problem in words (fruits are known too at this point).
        internal static string AdditiveProblemText(PressSnapshot s)
        {
            Localization loc = Localization.instance;
            switch (s.AdditiveProblem)
            {
                case AdditiveProblem.Kinds:
                    return loc.Localize("$winemaking_press_msg_addkinds");
                case AdditiveProblem.Count:
                    return loc.Localize("$winemaking_press_start_addcount",
                        PressRules.AdditivesFor(s.Total).ToString(), s.AdditiveTotal.ToString());
                case AdditiveProblem.Halves:
                    return loc.Localize("$winemaking_press_start_addhalves");
                default:
                    return "";
            }
        }

        internal static string ForeignText(PressSnapshot s)
        {
            var names = new List<string>();
            foreach (string token in s.Foreign)
            {
                string name = Localization.instance.Localize(token);
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
            return string.Join(", ", names);
        }

        // Window title: the fill while filling or running, the slots once the
        // run is over.
        internal static string WindowTitle(PressSnapshot s)
        {
            Localization loc = Localization.instance;
            return s.Phase == PressPhase.Done
                ? loc.Localize("$winemaking_press_slots")
                : loc.Localize("$winemaking_press_title", s.Total.ToString(), PressRules.Capacity.ToString());
        }

        // The start button never lies: either it starts a run, or it says why
        // not (too few, foreign, already running, previous result pending).
        internal static string StartLabel(PressSnapshot s)
        {
            Localization loc = Localization.instance;
            switch (s.Phase)
            {
                case PressPhase.Pressing:
                    return loc.Localize("$winemaking_press_msg_already");
                case PressPhase.Done:
                    return loc.Localize("$winemaking_press_start_done");
            }
            if (s.Foreign.Count > 0)
            {
                return loc.Localize("$winemaking_press_start_foreign", ForeignText(s));
            }
            if (!PressRules.IsBatchSize(s.Total))
            {
                return loc.Localize("$winemaking_press_start_needs", s.Total.ToString());
            }
            if (s.AdditiveProblem != AdditiveProblem.None)
            {
                return AdditiveProblemText(s);
            }
            return loc.Localize("$winemaking_press_start_ready", PressConfig.PortionsFor(s.Total).ToString());
        }

        // ----------------------------------------------------------- interaction

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer || !_nview.IsValid() || _container == null)
            {
                return false;
            }
            // Nobody gets in while the press is working.
            if (State.Phase == PressPhase.Pressing)
            {
                user.Message(MessageHud.MessageType.Center, "$winemaking_press_msg_locked");
                return true;
            }
            return _container.Interact(user, hold, alt);
        }

        // The pot accepts fruit and additives; it never eats other items.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !_nview.IsValid())
            {
                return false;
            }
            if (!PressInventory.IsIngredient(item))
            {
                user.Message(MessageHud.MessageType.Center, "$winemaking_press_msg_notfruit");
                return true;
            }

            PressSnapshot s = State;
            if (!s.CanLoad)
            {
                user.Message(MessageHud.MessageType.Center,
                    s.Phase == PressPhase.Done ? "$winemaking_press_msg_takefirst" : "$winemaking_press_msg_locked");
                return true;
            }
            // Only fruit is limited by Room. Additives go through and are checked by
            // PressInventory.Allows.
            if (Fruit.Of(item) != null && s.Room <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "$winemaking_press_msg_full");
                return true;
            }

            // The slots are owner-authoritative: only the owner writes the vat
            // ZDO. Other peers ask instead of writing.
            if (_nview.IsOwner())
            {
                Notify(TryAddOne(Player.m_localPlayer, item));
            }
            else
            {
                RequestSession(item);
            }
            return true;
        }

        internal static void Notify(PressResult r)
        {
            if (!string.IsNullOrEmpty(r.Message) && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, r.Message);
            }
        }

        // ------------------------------------------------- adding from another peer

        private ItemDrop.ItemData _pendingAdd;
        private bool _awaitGrant;
        private bool _granted;
        private float _pendingUntil;

        internal void RequestSession(ItemDrop.ItemData add)
        {
            _pendingAdd = add;
            _granted = false;
            _awaitGrant = true;
            _pendingUntil = Time.time + 5f;
            // The request goes out with no target, so each peer's RPC_Request runs and only the
            // owner acts on it.
            _nview.InvokeRPC(RpcRequest, false);
            // On the owner itself the reply may already have arrived, so it is checked right away.
            ProcessPending();
        }

        private void RPC_Request(long sender, bool unused)
        {
            if (!_nview.IsOwner())
            {
                return;
            }
            long local = ZDOMan.GetSessionID();

            // Busy with a local window or another peer's open session: a
            // neighbour who clicked "add fruit" gets instant feedback and no
            // ownership change.
            if ((_inUse || (_container != null && _container.IsInUse())) && sender != local)
            {
                _nview.InvokeRPC(sender, RpcResponse, false);
                return;
            }

            // Only a living player standing near the vat may get its ownership.
            Player wantsVat = FindPlayer(sender);
            // Two metres of slack over MaxUseDistance lets a request made at the edge still pass
            // after a little movement.
            if (wantsVat == null || Vector3.Distance(wantsVat.transform.position, transform.position) > MaxUseDistance + 2f)
            {
                WinemakingPlugin.Log.LogInfo("press " + _nview.GetZDO().m_uid + ": session request from peer " + sender + " refused (not a player near the vat)");
                _nview.InvokeRPC(sender, RpcResponse, false);
                return;
            }

            if (sender != local)
            {
                // Another player is adding fruit from another machine: take
                // ownership over to them so their AddItem goes through.
                ZDOMan.instance.ForceSendZDO(sender, _nview.GetZDO().m_uid);
                // Ownership goes to the requester. Only then can their TryAddOne pass CanOperate's
                // owner check.
                _nview.GetZDO().SetOwner(sender);
            }
            _nview.InvokeRPC(sender, RpcResponse, true);
        }

        private void RPC_Response(long sender, bool granted)
        {
            if (!_awaitGrant)
            {
                return;
            }
            if (!granted)
            {
                _awaitGrant = false;
                _pendingAdd = null;
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$winemaking_press_msg_inuse");
                }
                return;
            }
            _granted = true;
            ProcessPending();
        }

        private void ProcessPending()
        {
            if (!_awaitGrant)
            {
                return;
            }
            // The item is added only once the ownership change has really reached this peer. Until
            // then it keeps waiting, up to the timeout.
            if (_granted && _nview.IsOwner())
            {
                _awaitGrant = false;
                ItemDrop.ItemData add = _pendingAdd;
                _pendingAdd = null;
                if (add != null && Player.m_localPlayer != null)
                {
                    Notify(TryAddOne(Player.m_localPlayer, add));
                }
                return;
            }
            // With no answer, or no ownership, within five seconds the pending add is dropped and
            // the player is told.
            if (Time.time > _pendingUntil)
            {
                _awaitGrant = false;
                _pendingAdd = null;
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$winemaking_press_msg_noresponse");
                }
            }
        }

        // Called by the window; only counts on the owner.
        internal void SetInUse(bool inUse)
        {
            // Only the owner stores the flag. On other peers it stays false whatever the window
            // asks.
            _inUse = inUse && _nview.IsValid() && _nview.IsOwner();
        }

        // ----------------------------------------------------------- server side

        // Owner only: the run, the batch and the inventory writes are simulated
        // on the owner's client.
        private bool CanOperate(Player player, out string error)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || Slots == null)
            {
                error = "$winemaking_press_msg_notready";
                return false;
            }
            // Only the local player can be operated for: a remote peer's actions arrive as RPCs,
            // never through this path.
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                error = "$winemaking_press_msg_notready";
                return false;
            }
            if (Vector3.Distance(player.transform.position, transform.position) > MaxUseDistance)
            {
                error = "$winemaking_press_msg_toofar";
                return false;
            }
            error = null;
            return true;
        }

        // May fruit or additives be added now? (v1 data is frozen until data
        // protection has migrated it — the owner's update loop does that.)
        internal bool AcceptsItems(out string refusal)
        {
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null || PressSnapshot.VersionOf(zdo) == PressSnapshot.LegacyDataVersion)
            {
                refusal = "$winemaking_press_msg_notready";
                return false;
            }
            // Any non-zero batch id means a run or a finished result is in the ZDO, so loading is
            // blocked.
            if (zdo.GetLong(PressSnapshot.KeyBatch, 0L) != 0L)
            {
                refusal = "$winemaking_press_msg_locked";
                return false;
            }
            refusal = null;
            return true;
        }

        internal PressResult TryAddOne(Player player, ItemDrop.ItemData item)
        {
            string error;
            if (!CanOperate(player, out error))
            {
                return PressResult.Fail(error);
            }
            // The Container is reloaded from the ZDO first. Its Inventory object may still list
            // older contents (see Reload).
            ReloadSlots();

            Fruit fruit = Fruit.Of(item);
            Additive additive = fruit == null ? Additive.Of(item) : null;
            Inventory inv = player.GetInventory();
            if ((fruit == null && additive == null) || !inv.ContainsItem(item) || item.m_stack <= 0)
            {
                return PressResult.Fail("$winemaking_press_msg_notfruit");
            }
            string refusal;
            int room;
            if (!PressInventory.Allows(this, Slots, item, null, out room, out refusal))
            {
                return PressResult.Fail(refusal);
            }

            // Only a single unit goes into the slots. The player's stack loses exactly one after a
            // successful add.
            ItemDrop.ItemData add = item.Clone();
            add.m_stack = 1;
            if (!Slots.AddItem(add))
            {
                return PressResult.Fail(PressInventory.FullRefusal(item));
            }
            // Removal comes after AddItem succeeds, so a failed add costs the player nothing.
            inv.RemoveItem(item, 1);

            // The message needs totals that include this item. The cached State may not have
            // refreshed yet.
            PressSnapshot s = Now; // refreshes from the container's inventory
            Localization loc = Localization.instance;
            if (additive != null)
            {
                WinemakingPlugin.Log.LogInfo("press " + _nview.GetZDO().m_uid + ": +1 additive " + additive.Id + " -> " + s.Describe());
                return PressResult.Success(loc.Localize("$winemaking_press_msg_addadded", "1",
                    loc.Localize(additive.NameToken), s.AdditiveTotal.ToString()), 1);
            }
            WinemakingPlugin.Log.LogInfo("press " + _nview.GetZDO().m_uid + ": +1 " + fruit.Id + " -> " + s.Describe());
            return PressResult.Success(loc.Localize("$winemaking_press_msg_added", "1",
                loc.Localize(fruit.NameToken), s.Total.ToString(), PressRules.Capacity.ToString()), 1);
        }

        internal PressResult TryStart(Player player)
        {
            string error;
            if (!CanOperate(player, out error))
            {
                return PressResult.Fail(error);
            }
            ReloadSlots();
            ZDO zdo = _nview.GetZDO();
            PressSnapshot before = PressSnapshot.Read(zdo, Slots);

            switch (before.Phase)
            {
                case PressPhase.Pressing:
                    return PressResult.Fail("$winemaking_press_msg_already");
                case PressPhase.Done:
                    return PressResult.Fail("$winemaking_press_msg_takefirst");
            }
            if (before.Foreign.Count > 0)
            {
                return PressResult.Fail(Localization.instance.Localize("$winemaking_press_foreign", ForeignText(before)));
            }
            if (!PressRules.IsBatchSize(before.Total))
            {
                return PressResult.Fail(Localization.instance.Localize("$winemaking_press_msg_startneeds", before.Total.ToString()));
            }
            if (before.AdditiveProblem != AdditiveProblem.None)
            {
                return PressResult.Fail(AdditiveProblemText(before));
            }

            PressSnapshot run = new PressSnapshot
            {
                Phase = PressPhase.Pressing,
                Required = PressConfig.WorkFor(before.Total),
                Portions = PressConfig.PortionsFor(before.Total),
                Work = 0f,
                Batch = NewBatchId(),
                CrafterId = player.GetPlayerID(),
                CrafterName = player.GetPlayerName()
            };
            // Counts and Adds are copied out of the snapshot read before the slots are emptied.
            // Reading them afterwards would give an empty batch.
            Array.Copy(before.Counts, run.Counts, run.Counts.Length);
            Array.Copy(before.Adds, run.Adds, run.Adds.Length);

            // The fruit now live in the batch, so the slots are emptied as a
            // deliberate press, not as a user change (see PressInventory).
            using (PressInventory.Bypass())
            {
                Slots.RemoveAll();
            }
            // The batch is written only after the slots are emptied.
            run.WriteBatch(zdo);
            // Old buckets belong to the previous batch. Clearing them means nobody carries
            // saved-up tokens into the new run.
            _buckets.Clear();
            Refresh(true);
            // A window left open on this vat would still show the slots that were just cleared, so
            // it is closed.
            if (InventoryGui.instance != null && InventoryGui.IsVisible() && PressWindow.CurrentVat == this)
            {
                InventoryGui.instance.Hide();
            }
            WinemakingPlugin.Log.LogInfo("press " + zdo.m_uid + ": started " + run.Describe());
            return PressResult.Success(Localization.instance.Localize("$winemaking_press_msg_started", run.Portions.ToString()), 0);
        }

        // ----------------------------------------------------------- the deal

        private void Complete(ZDO zdo, PressSnapshot s)
        {
            // Bad data is logged once per instance and the batch stays in the vat. It never turns
            // into a vessel.
            if (s.BadData)
            {
                if (!_loggedBadBatch)
                {
                    _loggedBadBatch = true;
                    WinemakingPlugin.Log.LogError("press " + zdo.m_uid + ": finished batch has invalid data, kept in the vat: " + s.Describe());
                }
                return;
            }
            ReloadSlots();
            MustData data = MustData.FromBatch(s);
            ItemDrop.ItemData vessel = VesselItem.Create(data);
            // A CrafterId of 0 means no crafter was recorded, and the vessel keeps whatever the
            // template has.
            if (s.CrafterId != 0)
            {
                vessel.m_crafterID = s.CrafterId;
                vessel.m_crafterName = s.CrafterName;
            }
            bool added;
            using (PressInventory.Bypass())
            {
                // the slots themselves, never the vat's neighbours: a press is
                // its own protected container now (see PressInventory)
                added = Slots != null && Slots.AddItem(vessel);
            }
            // With no room, the batch stays in place and is not cleared, so the vessel can still
            // be produced later.
            if (!added)
            {
                // No room: keep the result here until there is room, so nothing
                // is lost.
                WinemakingPlugin.Log.LogError("press " + zdo.m_uid + ": no room for the vessel in the slots, the batch stays finished: " + s.Describe());
                return;
            }
            // The batch is cleared only after the vessel is in the slots.
            PressSnapshot.ClearBatch(zdo);
            WinemakingPlugin.Log.LogInfo("press " + zdo.m_uid + ": batch finished, vessel put into the slots: " + data + ", crafter '" + s.CrafterName + "'");
        }

        // --------------------------------------------------------- data protection

        // v1 -> v2: move any old contents into the container slots, unless a
        // live batch survived (its fruit stay in the batch until the deal).
        private void Migrate()
        {
            ZDO zdo = _nview.GetZDO();
            // Migration needs the slots. Until the Container has an inventory it waits, and items
            // are refused meanwhile (see AcceptsItems).
            if (PressSnapshot.VersionOf(zdo) != PressSnapshot.LegacyDataVersion || Slots == null)
            {
                return;
            }

            PressSnapshot s = PressSnapshot.Read(zdo, null);
            int dropped = 0;
            using (PressInventory.Bypass())
            {
                ReloadSlots();
                switch (s.Phase)
                {
                    case PressPhase.Pressing:
                        // A live v1 batch is rewritten in the v2 layout. Its fruit stay in the
                        // batch rather than going to the slots.
                        s.WriteBatch(zdo);
                        break;
                    case PressPhase.Done:
                        ItemDrop.ItemData vessel = VesselItem.Create(MustData.FromBatch(s));
                        if (!Slots.AddItem(vessel))
                        {
                            // Whatever does not fit in the slots is dropped on the ground, so
                            // nothing disappears.
                            ItemDrop.DropItem(vessel, 1, Around(), Quaternion.identity);
                            dropped++;
                        }
                        PressSnapshot.ClearBatch(zdo);
                        break;
                    default:
                        foreach (Fruit fruit in Fruit.Legacy)
                        {
                            dropped += PutFruits(fruit, s.Counts[fruit.Index]);
                        }
                        PressSnapshot.ClearBatch(zdo);
                        break;
                }
            }
            // Data last: an interruption keeps this ZDO in v1.
            zdo.Set(PressSnapshot.KeyLegacyPhase, 0);
            foreach (Fruit f in Fruit.Legacy)
            {
                zdo.Set(f.LegacyPressKey, 0);
            }
            _slotsChanged = true;
            WinemakingPlugin.Log.LogInfo("press " + zdo.m_uid + ": data v1 -> v2 (" + s.Describe() + ")" + (dropped > 0 ? ", " + dropped + " did not fit the slots and were dropped" : ""));
        }

        private int PutFruits(Fruit fruit, int n)
        {
            GameObject prefab = fruit.ItemPrefab;
            if (n <= 0 || prefab == null)
            {
                return 0;
            }
            int dropped = 0;
            // At least 1, so a zero max stack size cannot stall the loop.
            int perStack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (n > 0)
            {
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_worldLevel = (byte)Game.m_worldLevel;
                data.m_stack = Mathf.Min(n, perStack);
                // n goes down before AddItem, so a failed add is dropped once and never retried.
                n -= data.m_stack;
                if (!Slots.AddItem(data))
                {
                    dropped += data.m_stack;
                    ItemDrop.DropItem(data, data.m_stack, Around(), Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                }
            }
            return dropped;
        }

        private Vector3 Around()
        {
            return FloorPoint + Vector3.up * 0.6f + new Vector3(UnityEngine.Random.value - 0.5f, 0f, UnityEngine.Random.value - 0.5f) * 1.2f;
        }

        // A random nonzero id — it tags batches and rate buckets; 0 always
        // means "no batch".
        private static long NewBatchId()
        {
            // The sign bit is masked off so the id is non-negative. A zero result is mapped to 1,
            // because 0 means "no batch".
            long id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
            return id == 0 ? 1 : id;
        }

        // ---------------------------------------------------------- work reports

        // Local walking (the player standing in the vat) — sent to the owner,
        // which is the only peer writing the batch.
        internal void SendWork(float meters, float landings)
        {
            if (_nview.IsValid())
            {
                _nview.InvokeRPC(RpcWork, _snap.Batch, meters, landings);
            }
        }

        private void RPC_Work(long sender, long batch, float meters, float landings)
        {
            HandleWork(sender, batch, meters, landings, Time.time);
        }

        // Owner-side validation + rate limit. Returns the work actually
        // accepted (testable without RPCs).
        internal float HandleWork(long sender, long batch, float meters, float landings, float now)
        {
            if (!_nview.IsValid() || !_nview.IsOwner())
            {
                return Reject("not owner");
            }

            ZDO zdo = _nview.GetZDO();
            PressSnapshot s = PressSnapshot.Read(zdo, Slots);
            // Work is accepted only on v2 data. A v1 batch still waiting for Migrate is left
            // untouched.
            if (s.Phase != PressPhase.Pressing || PressSnapshot.VersionOf(zdo) != PressSnapshot.DataVersion)
            {
                return Reject("phase " + s.Phase);
            }
            // Stale reports sent for a finished or replaced batch carry the old id. They must not
            // add to the new one.
            if (batch != s.Batch)
            {
                return Reject("other batch");
            }
            // NaN, infinity or negative values would poison the stored work total, so the whole
            // report is refused.
            if (float.IsNaN(meters) || float.IsInfinity(meters) || meters < 0f
                || float.IsNaN(landings) || float.IsInfinity(landings) || landings < 0f)
            {
                return Reject("invalid values");
            }

            Player sp = FindPlayer(sender);
            if (sp == null)
            {
                return Reject("sender " + sender + " is not a player here");
            }
            if (!InWorkZone(sp.transform.position, PositionTolerance))
            {
                return Reject("sender outside the vat");
            }
            if (Barefoot.WearsLegArmor(sp))
            {
                return Reject("sender wears leg armor");
            }

            // meters are measured by the sender and not verifiable from here,
            // but an absurd claim is clipped to a plausible maximum first
            meters = Mathf.Min(meters, PressConfig.MaxPlausibleSpeed * 2f);
            landings = Mathf.Min(landings, 4f * PressConfig.MaxLandingWeight);
            float points = meters * PressConfig.PointsPerMeter.Value + landings * PressConfig.PointsPerLanding.Value;

            float rate = PressConfig.MaxPointsPerSecond.Value;
            Bucket b;
            // A bucket is rebuilt when the sender has none or it belongs to an earlier batch,
            // starting with one second's worth of tokens. Starting a run clears all buckets as
            // well.
            if (!_buckets.TryGetValue(sender, out b) || b.Batch != batch)
            {
                b = new Bucket { Batch = batch, Tokens = rate * 1f, Time = now };
                _buckets[sender] = b;
                WinemakingPlugin.Log.LogInfo("press " + zdo.m_uid + ": accepting work from " + sp.GetPlayerName() + " (peer " + sender + ") for batch " + batch.ToString("X")
                    + "; this " + (ZNet.instance != null && ZNet.instance.IsDedicated() ? "dedicated server" : "peer " + ZDOMan.GetSessionID()) + " owns the vat");
            }
            // Token bucket per sender: refills at MaxPointsPerSecond and caps at two seconds'
            // worth. Example: rate 10 and 3 s idle with 5 tokens gives min(20, 5 + 30) = 20
            // tokens.
            b.Tokens = Mathf.Min(rate * BucketSeconds, b.Tokens + rate * Mathf.Max(0f, now - b.Time));
            b.Time = now;
            // A report larger than the tokens left is cut down to what is left. The remainder is
            // dropped, not carried over.
            float accepted = Mathf.Min(points, b.Tokens);
            b.Tokens -= accepted;
            // Zero points, or an empty bucket, counts as a rejection, so the accepted and rejected
            // counters stay separate.
            if (accepted <= 0f)
            {
                return Reject("rate limit");
            }

            // Work never exceeds Required.
            s.Work = Mathf.Min(s.Required, s.Work + accepted);
            zdo.Set(PressSnapshot.KeyWork, s.Work);
            // The small tolerance lets float sums that land just short of Required still finish
            // the run. Work is then snapped to exactly Required.
            if (s.Work >= s.Required - 0.0001f)
            {
                s.Work = s.Required;
                zdo.Set(PressSnapshot.KeyWork, s.Work);
                // Complete may keep the batch (bad data, or no room for the vessel). The phase
                // then stays Pressing, and every later report runs Complete again.
                Complete(zdo, s);
            }
            Refresh(true);
            WorkAccepted++;
            return accepted;
        }

        private static float Reject(string reason)
        {
            WorkRejected++;
            LastWorkReject = reason;
            // Only the first 50 rejections are logged for the whole process. The counters keep
            // counting after that.
            if (s_loggedRejects < 50)
            {
                s_loggedRejects++;
                WinemakingPlugin.Log.LogInfo("press: work report rejected (" + reason + ")");
            }
            return 0f;
        }

        private static int s_loggedRejects;

        // The living player whose character the given peer owns.
        internal static Player FindPlayer(long sender)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                // Dead players are skipped, so a dead character can neither do work nor get
                // ownership.
                if (p != null && p.GetOwner() == sender && !p.IsDead())
                {
                    return p;
                }
            }
            return null;
        }

        // ------------------------------------------------------------- dropping

        private void DropAround(GameObject prefab, int n)
        {
            if (n <= 0 || prefab == null)
            {
                return;
            }
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_worldLevel = (byte)Game.m_worldLevel;
            // Clamped to 1 as well, so the loop always ends.
            int perStack = Mathf.Max(1, data.m_shared.m_maxStackSize);
            while (n > 0)
            {
                int take = Mathf.Min(n, perStack);
                ItemDrop.DropItem(data, take, Around(), Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                n -= take;
            }
        }

        // Splash only.
        internal void OnLocalLanding(Vector3 pos)
        {
            if (_visual != null)
            {
                _visual.Splash(pos + Vector3.up * 0.05f, 1f);
            }
        }

        // ----------------------------------------------------------- utilities

        private void OnDestroyed()
        {
            if (!_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            PressSnapshot s = PressSnapshot.Read(zdo, null);
            // Fruit only has to be given back during Pressing: in that phase the slots are already
            // empty and the counts exist only in the batch.
            if (s.Phase != PressPhase.Pressing)
            {
                return;
            }
            // Destroyed while pressing: the fruits were already taken out of the
            // container — give them back here instead of losing them.
            foreach (Fruit fruit in Fruit.All)
            {
                DropAround(fruit.ItemPrefab, s.Counts[fruit.Index]);
            }
            foreach (Additive additive in Additive.All)
            {
                DropAround(additive.ItemPrefab, s.Adds[additive.Index]);
            }
            WinemakingPlugin.Log.LogInfo("press " + zdo.m_uid + ": destroyed while pressing, fruits dropped: " + s.Describe());
            // The batch is cleared after dropping so a second destroy callback cannot drop the
            // items twice.
            PressSnapshot.ClearBatch(zdo);
        }

        internal bool IsEmptyForRemoval { get { return Now.IsEmpty; } }

        private sealed class Bucket
        {
            public long Batch;
            public float Tokens;
            public float Time;
        }
    }
}
