using System;
using System.Collections.Generic;
using UnityEngine;
using Winemaking.Features.Press;

namespace Winemaking.Features.Fermentation;

// Common plumbing for the wine barrels: ownership handover before writes, access checks,
// dropping the contents when the barrel is destroyed, and item persistence in a byte[].
internal abstract class WineBarrel : MonoBehaviour, Hoverable, Interactable
{
    // ─────────────────── coordination of writes ───────────────────
    // a player asks the current owner of the ZDO for ownership; the owner hands it over
    // (or refuses) and answers through the response RPC

    internal const string RpcRequest = "WM_WineBarrelRequest";
    internal const string RpcResponse = "WM_WineBarrelResponse";

    // reach within which the local player may operate the barrel
    internal const float MaxUseDistance = 5f;

    protected ZNetView _nview;
    protected Piece _piece;
    protected WearNTear _wnt;
    /// <summary>
    /// Starts at uint.MaxValue so the first Update always runs OnStateChanged; ForceRefresh resets
    /// it to repeat that.
    /// </summary>
    private uint _seenRevision = uint.MaxValue;

    private bool _awaitGrant;
    private bool _granted;
    private float _pendingUntil;
    private Func<Player, BarrelResult> _pendingOp;

    internal static readonly List<WineBarrel> Instances = new();
    internal ZNetView NetView => _nview;

    internal bool IsOwner => _nview != null && _nview.IsValid() && _nview.IsOwner();

    // empty — nothing stored in the barrel
    public abstract bool IsEmpty { get; }

    // ─────────────────── Hoverable / Interactable ───────────────────

    public abstract string GetHoverText();

    public abstract bool Interact(Humanoid user, bool hold, bool alt);

    public abstract bool UseItem(Humanoid user, ItemDrop.ItemData item);

    // takes the contents of a barrel that is being destroyed, so they can be dropped
    protected abstract ItemDrop.ItemData TakeContentsForDrop();

    // ─────────────────── MonoBehaviour ───────────────────

    protected virtual void Awake()
    {
        _nview = GetComponent<ZNetView>();
        if (_nview == null || _nview.GetZDO() == null) { enabled = false; return; }
        _piece = GetComponent<Piece>();
        _wnt = GetComponent<WearNTear>();
        _nview.Register<bool>(RpcRequest, RPC_Request);
        _nview.Register<bool>(RpcResponse, RPC_Response);
        if (_wnt != null)
        {
            _wnt.m_onDestroyed += OnDestroyedByDamage;
        }
        Instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        Instances.Remove(this);
    }

    protected virtual void Update()
    {
        if (_nview == null || !_nview.IsValid()) return;
        ZDO z = _nview.GetZDO();
        if (z.DataRevision != _seenRevision)
        {
            _seenRevision = z.DataRevision;
            OnStateChanged();
        }
        UpdateVisual();
        ProcessPending();
    }

    protected virtual void OnStateChanged() { }

    protected virtual void UpdateVisual() { }

    internal void ForceRefresh() => _seenRevision = uint.MaxValue;

    // ─────────────────── Hoverable (only the name and the offset; the text sets each one) ───────────────────

    public virtual string GetHoverName() => _piece != null ? _piece.m_name : "";

    public float GetHoverOffset() => 0f;

    // ─────────────────── shared helpers ───────────────────

    protected static void Notify(BarrelResult r)
    {
        if (!string.IsNullOrEmpty(r.Message) && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, r.Message);
        }
    }

    // whether the user may operate this barrel: only the local player, subject to ward access
    protected bool CheckAccess(Humanoid user)
    {
        if (user != Player.m_localPlayer || _nview == null || !_nview.IsValid())
            return false;
        return PrivateArea.CheckAccess(transform.position, 0f, flash: true, wardCheck: false);
    }

    // runs an operation on the barrel: the owner runs it immediately, anyone else first
    // requests ownership and the operation runs once it is granted
    internal void RunOwned(Func<Player, BarrelResult> op)
    {
        // A non-owner, or an owner whose own request is still pending, queues the operation
        // instead of running it at once.
        if (IsOwner && !_awaitGrant) { Notify(op(Player.m_localPlayer)); return; }
        _pendingOp = op;
        _granted = false;
        _awaitGrant = true;
        // The grant has five seconds of game time; after that ProcessPending drops the operation
        // and reports no response.
        _pendingUntil = Time.time + 5f;
        // The request goes to the current owner; when this client is already the owner, its own
        // RPC_Request answers it.
        _nview.InvokeRPC(RpcRequest, true);
        ProcessPending();
    }

    // handled by the current owner: refuses while its own request is pending or when the
    // requesting player is not near the barrel, otherwise hands over ownership
    private void RPC_Request(long sender, bool _)
    {
        // Only the owner answers; other clients receiving the request ignore it.
        if (!_nview.IsOwner()) return;
        long me = ZDOMan.GetSessionID();

        // An owner waiting on its own grant refuses others, so two operations never overlap on the
        // barrel.
        if (sender != me && _awaitGrant)
        {
            _nview.InvokeRPC(sender, RpcResponse, false);     // the owner's own request is still pending
            return;
        }

        Player p = FindPlayer(sender);
        // Checked against 7 units, a little more than MaxUseDistance, so a player standing at the
        // edge of reach is not refused.
        if (p == null || Vector3.Distance(p.transform.position, transform.position) > 7f)
        {
            WinemakingPlugin.Log.LogInfo($"wine barrel {_nview.GetZDO().m_uid}: session request from peer {sender} refused (not a player near the barrel)");
            _nview.InvokeRPC(sender, RpcResponse, false);
            return;
        }
        if (sender != me)
        {
            // send the current data first, then hand over ownership
            ZDOMan.instance.ForceSendZDO(sender, _nview.GetZDO().m_uid);
            _nview.GetZDO().SetOwner(sender);
        }
        _nview.InvokeRPC(sender, RpcResponse, true);
    }

    private void RPC_Response(long sender, bool granted)
    {
        // Ignores late or duplicate responses once the request was settled or timed out.
        if (!_awaitGrant) return;
        if (!granted)
        {
            _awaitGrant = false;
            _pendingOp = null;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$winemaking_wine_msg_inuse");
            return;
        }
        _granted = true;
        ProcessPending();
    }

    private void ProcessPending()
    {
        if (!_awaitGrant) return;
        // A grant alone is not enough; the op waits until the ownership change has actually
        // reached this client.
        if (_granted && _nview.IsOwner())
        {
            _awaitGrant = false;
            var op = _pendingOp;
            _pendingOp = null;
            if (op != null && Player.m_localPlayer != null) Notify(op(Player.m_localPlayer));
        }
        else if (Time.time > _pendingUntil)
        {
            _awaitGrant = false;
            _pendingOp = null;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$winemaking_wine_msg_noresponse");
        }
    }

    // validation of the interaction by the owner for the local, living player within reach
    protected bool CanOperate(Player player, out string error)
    {
        // Runs inside the granted operation, so ownership is checked again; the other player may
        // have taken it in between.
        if (!IsOwner || player == null || player != Player.m_localPlayer || player.IsDead())
        {
            error = "$winemaking_wine_msg_notready"; return false;
        }
        if (Vector3.Distance(player.transform.position, transform.position) > MaxUseDistance)
        {
            error = "$winemaking_wine_msg_toofar";
            return false;
        }
        error = null;
        return true;
    }

    internal static Player FindPlayer(long sender)
    {
        foreach (Player p in Player.GetAllPlayers())
        {
            // Matches a living player whose object the sender owns; dead players are never found,
            // so their requests are refused.
            if (p != null && p.GetOwner() == sender && !p.IsDead())
            {
                return p;
            }
        }
        return null;
    }

    private void OnDestroyedByDamage()
    {
        // Only the owner drops the contents, so a destroyed barrel produces one drop, not one per
        // client.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        ItemDrop.ItemData contents = TakeContentsForDrop();
        if (contents == null) return;
        // Drop point is 1.2 up and 0.9 in front of the barrel.
        Vector3 pos = transform.position + Vector3.up * 1.2f + transform.forward * 0.9f;
        ItemDrop.DropItem(contents, 1, pos, Quaternion.identity);
        WinemakingPlugin.Log.LogInfo($"wine barrel {_nview.GetZDO().m_uid}: destroyed with a vessel inside, dropped {contents.m_dropPrefab?.name}");
    }

    // ─────────────────── time and persistence of the vessel in a byte[] (ZPackage) ───────────────────

    // network time in ticks; 0 without a running ZNet
    public static long NowTicks => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

    /// <summary>
    /// Ticks are 100 ns, so 10,000,000 ticks give 1.0 second; negative when toTicks precedes
    /// fromTicks.
    /// </summary>
    public static double SecondsBetween(long fromTicks, long toTicks) => (toTicks - fromTicks) / 1e7;

    // stores a copy of the item in a 1×1 inventory package; null if it does not fit
    public static byte[] SaveItem(ItemDrop.ItemData item)
    {
        var inventory = new Inventory("winemaking_barrel", null, 1, 1);
        // A clone placed at the origin and unequipped, so the stored copy never carries the source
        // grid slot or equipped state.
        ItemDrop.ItemData copy = item.Clone();
        copy.m_gridPos = new Vector2i(0, 0);
        copy.m_equipped = false;
        if (!inventory.AddItem(copy, new Vector2i(0, 0))) return null;
        var pkg = new ZPackage();
        inventory.Save(pkg);
        return pkg.GetArray();
    }

    public static ItemDrop.ItemData LoadItem(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        var inventory = new Inventory("winemaking_barrel", null, 1, 1);
        inventory.Load(new ZPackage(bytes));
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        // Null on empty bytes or an empty inventory; only the first item is returned.
        return items.Count > 0 ? items[0] : null;
    }
}
