/*
 * Keeps a table piece's book as one string in its ZDO and manages how players read from it and add
 * to it. The Book property reparses that string only when the ZDO revision and the text both
 * change. A client packs recipes or lore items into a ZPackage and sends a request RPC. The owner
 * checks each record, changes and saves the book, and answers the sender alone. The sender's
 * result handler then clears the wait, removes the items that were consumed, learns recipes and
 * reports the outcome. Update ends a wait that gets no answer, and a Harmony postfix blocks
 * removing a piece whose book is not empty.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Winemaking.Core;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary> The winemaker's table: a hoverable piece whose book is the table's persistent
    /// string. Recipes are written into it, player recipes read from it, lore put in it. Updates
    /// go through the owner — everyone else asks and waits. </summary>
    internal sealed class WinemakerTable : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Each request RPC has a paired result RPC. All four names are registered in Awake, and
        /// each result goes back only to the peer that sent the request.
        /// </summary>
        public const string RpcWrite = "winemaking_table_write";
        public const string RpcWriteResult = "winemaking_table_write_result";
        public const string RpcInsert = "winemaking_table_insert";
        public const string RpcInsertResult = "winemaking_table_insert_result";

        private ZNetView _nview;
        private TableBook _book;
        private string _bookRaw;
        /// <summary>
        /// With _book still null, the first Book read parses in any case; this starting value also
        /// differs from any real early revision.
        /// </summary>
        private uint _bookRevision = uint.MaxValue;

        // When the pending request was sent; -1 while no answer is awaited
        private float _writeSent = -1f;
        /// <summary>
        /// Holds the unscaled time the insert request was sent, like _writeSent.
        /// </summary>
        private float _insertSent = -1f;
        /// <summary>
        /// Holds the kinds ("r" or "n") of items refused locally before sending. They are kept
        /// until the answer arrives so the result message and LastInsertRejected include them. A
        /// timeout or an answer resets the list.
        /// </summary>
        private List<string> _pendingDuplicates = new List<string>();

        // True between a request and its answer: the UI waits for the server
        public bool WaitingWrite => _writeSent >= 0f;
        public bool WaitingInsert => _insertSent >= 0f;
        public bool Waiting => WaitingWrite || WaitingInsert;

        // The reasons a record is refused, as sent back by the owner
        public const string RefusedDuplicate = "dup";
        public const string RefusedUnknown = "unknown";
        public const string RefusedFormat = "format";

        // Diagnostics: how the last exchange ended on this side
        internal static int LastWriteAdded = -1;
        /// <summary>
        /// -1 means no answer has arrived for the current exchange; each is reset just before a
        /// request is sent.
        /// </summary>
        internal static int LastInsertAccepted = -1;
        internal static int LastInsertRejected = -1;
        /// <summary>
        /// Counts every timeout on this client over the session, for all tables.
        /// </summary>
        internal static int NoAnswers;
        /// <summary>
        /// Measured in unscaled seconds.
        /// </summary>
        internal static float AnswerTimeout = 5f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a view or ZDO no handlers are registered, and IsValid stays false.
            if (_nview == null || _nview.GetZDO() == null) return;

            _nview.Register<ZPackage>(RpcWrite, RPC_Write);
            _nview.Register<ZPackage>(RpcWriteResult, RPC_WriteResult);
            _nview.Register<ZPackage>(RpcInsert, RPC_Insert);
            _nview.Register<ZPackage>(RpcInsertResult, RPC_InsertResult);
        }

        public bool IsValid => _nview != null && _nview.IsValid();

        private void Update()
        {
            // Unscaled time lets a wait expire even when the game clock is paused or scaled.
            // Example: sent at 10.0, checked at 15.1, so 5.1 > 5 and the wait ends. An answer that
            // arrives later still runs the result handler.
            if (_writeSent >= 0f && Time.unscaledTime - _writeSent > AnswerTimeout)
            {
                _writeSent = -1f;
                NoAnswer("write");
            }
            if (_insertSent >= 0f && Time.unscaledTime - _insertSent > AnswerTimeout)
            {
                _insertSent = -1f;
                // Pending local refusals belong to the lost request, so they are dropped with it.
                _pendingDuplicates = new List<string>();
                NoAnswer("insert");
            }
        }

        private void NoAnswer(string what)
        {
            NoAnswers++;
            WinemakingPlugin.Log.LogWarning(
                $"winemaker's table: no answer to '{what}' from the owner in {AnswerTimeout:0.#} s (the request was lost)");
            Say(Player.m_localPlayer, "$winemaking_table_msg_noanswer");
            // Refreshes the UI so it stops showing the wait.
            BookUi.Refresh(this);
        }

        public ZDOID Id => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;

        /// <summary> The book, parsed lazily and only when the contents have changed. </summary>
        public TableBook Book
        {
            get
            {
                // An invalid table returns the cached book, or a fresh empty one that is not
                // stored.
                if (!IsValid) return _book ?? new TableBook();

                ZDO zdo = _nview.GetZDO();
                // The revision check is cheap. The string comparison below avoids a reparse when
                // the revision rose because some other key in the ZDO changed.
                if (_book == null || zdo.DataRevision != _bookRevision)
                {
                    string raw = zdo.GetString(TableBook.Key, "");
                    // Same text, no reason to reparse; a new one — new Book
                    if (_book == null || raw != _bookRaw)
                    {
                        _book = TableBook.Parse(raw);
                        _bookRaw = raw;
                    }
                    // The revision is stored even when the text is unchanged, so the next read
                    // skips the string fetch.
                    _bookRevision = zdo.DataRevision;
                }
                return _book;
            }
        }

        public string GetHoverName() => "$winemaking_table_piece";

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // Without access to the area the table shows only its name
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return Localization.instance.Localize("$winemaking_table_piece\n$piece_noaccess");

            TableBook book = Book;
            // Counts the known wines whose Id is in the book, shown as "x of WineCount".
            int wines = Lore.Wines.Count(w => book.Recipes.ContainsKey(w.Id));

            string text = Localization.instance.Localize("$winemaking_table_piece")
                + "\n" + Localization.instance.Localize("$winemaking_table_hover_count",
                    wines.ToString(), Lore.WineCount.ToString())
                + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $winemaking_table_open");
            // A lore-keeping object: refused removal tells why, instead of quietly saying nothing
            if (!book.IsEmpty) text += "\n" + Localization.instance.Localize("<color=#ffa040>$winemaking_table_noremove</color>");
            return text;
        }

        /// <summary> The book is not in the piece's container: taking the piece down is the
        /// same as throwing the book out. </summary>
        public bool CanBeRemoved => !IsValid || Book.IsEmpty;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's plain press opens the book. Holding the key, other humanoids
            // and an invalid view all return false.
            if (hold || user != Player.m_localPlayer || !IsValid) return false;
            // The building protection is the only guard
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            BookUi.Open(this);
            return true;
        }

        /// <summary>
        /// No item can be used on the table.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary> Recipes the player brings to the table: known wines the book lacks. </summary>
        public List<WineLore> NewForBook(Player player) =>
            Lore.KnownWines(player).Where(w => !Book.HasRecipe(w)).ToList();

        /// <summary> Recipes the player takes: known records the book has. </summary>
        public List<WineLore> NewForPlayer(Player player)
        {
            TableBook book = Book;
            // Captures the book once so Book is not re-evaluated for every wine.
            return Lore.Wines.Where(w => book.Recipes.ContainsKey(w.Id) && !Lore.Knows(player, w)).ToList();
        }

        /// <summary> Lore items the player can put in: wine recipes and world notes. </summary>
        public List<ItemDrop.ItemData> Insertable(Player player, List<ItemDrop.ItemData> rejected = null)
        {
            // Items that pass go to ok. Items refused because they are already in the book or
            // repeated go to rejected when a list is given.
            List<ItemDrop.ItemData> ok = new List<ItemDrop.ItemData>();
            // Within one inventory: several copies of a record would be one insert, the rest are noise
            HashSet<string> thisTime = new HashSet<string>();
            // Uses one book snapshot for the whole scan.
            TableBook book = Book;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                string record;
                bool known;
                if (LoreItems.IsBook(item))
                {
                    WineLore wine = LoreItems.BookWine(item);
                    if (wine == null) continue;  // a book this version does not know: stays in inventory
                    // Keys carry a kind prefix, so a recipe book and a note with the same id never
                    // clash in thisTime.
                    record = "r|" + wine.Id;
                    known = book.HasBook(wine.Id);
                }
                else if (LoreItems.IsNote(item))
                {
                    LoreNote note = LoreItems.NoteOf(item);
                    if (note == null) continue;
                    record = "n|" + note.Id;
                    known = book.HasNote(note.Id);
                }
                else
                {
                    continue;
                }

                // HashSet.Add returns false on a repeat. Example: two copies of a note not yet in
                // the book give the first to ok and the second to rejected.
                if (known || !thisTime.Add(record))
                    rejected?.Add(item);
                else
                    ok.Add(item);
            }
            return ok;
        }

        /// <summary> Recipes go to the owner, the book comes back as a message. The button
        /// unlocks when the answer arrives; if it does not within the timeout, the wait ends
        /// on its own (the request may have been lost). </summary>
        public void WriteMyRecipes(Player player)
        {
            // Only one write can be in flight; a second click before the answer or the timeout
            // does nothing.
            if (WaitingWrite) return;

            List<WineLore> fresh = NewForBook(player);
            if (fresh.Count == 0)
            {
                Say(player, "$winemaking_table_msg_nothing");
                return;
            }

            // Layout: player name, count, then (JournalKey, Id) pairs. RPC_Write reads them back
            // in the same order.
            ZPackage pkg = new ZPackage();
            pkg.Write(player.GetPlayerName());
            pkg.Write(fresh.Count);
            foreach (WineLore wine in fresh)
            {
                pkg.Write(wine.JournalKey);
                pkg.Write(wine.Id);
            }

            // Resets the diagnostic so it reads -1 until this exchange's answer arrives.
            LastWriteAdded = -1;
            _writeSent = Time.unscaledTime;
            // This call goes to the ZDO's owner. RPC_Write also drops it on any peer that is not
            // the owner.
            _nview.InvokeRPC(RpcWrite, pkg);
            BookUi.Refresh(this);
        }

        /// <summary> Flick through: the player's recipes become local knowledge. </summary>
        public void ReadBook(Player player)
        {
            // Count calls Lore.Learn for each wine and counts only the calls that return true, so
            // the learning happens inside this count.
            int learned = NewForPlayer(player).Count(w => Lore.Learn(player, w));
            WinemakingPlugin.Log.LogInfo($"winemaker's table: {player.GetPlayerName()} read the book, {learned} new recipes");
            Say(player, learned > 0
                ? Localization.instance.Localize("$winemaking_table_msg_read", learned.ToString())
                : Localization.instance.Localize("$winemaking_table_msg_nothing"));
        }

        /// <summary> Lore and wine notes go into the book, the reason for a refusal (already in
        /// the book, unknown) is the owner's answer. The same wait as for the write. </summary>
        public void InsertNotes(Player player)
        {
            if (WaitingInsert) return;

            List<ItemDrop.ItemData> rejected = new List<ItemDrop.ItemData>();
            // Items refused here never go on the wire; their kinds are sent to the message or kept
            // as pending.
            List<ItemDrop.ItemData> ok = Insertable(player, rejected);
            if (ok.Count == 0)
            {
                // With nothing to send, the player sees the duplicate lines for the refused kinds,
                // or "nothing" if none were refused.
                Say(player, DuplicatesOrNothing(rejected.Select(Kind)));
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(player.GetPlayerName());
            pkg.Write(ok.Count);
            // Layout: player name, count, then (kind, id) pairs. RPC_Insert reads them back in the
            // same order.
            foreach (ItemDrop.ItemData item in ok)
            {
                bool recipe = LoreItems.IsBook(item);
                pkg.Write(recipe ? "r" : "n");
                pkg.Write(recipe ? LoreItems.RecipeIdOf(item) : LoreItems.NoteIdOf(item));
            }
            // Holds the local refusals until the answer, so the final message covers both local
            // and owner refusals.
            _pendingDuplicates = rejected.Select(Kind).ToList();

            LastInsertAccepted = -1;
            LastInsertRejected = -1;
            _insertSent = Time.unscaledTime;
            _nview.InvokeRPC(RpcInsert, pkg);
            BookUi.Refresh(this);
        }

        /// <summary> Duplicate kind: as off the net, a book arrives as a recipe. </summary>
        private static string Kind(ItemDrop.ItemData item) => LoreItems.IsBook(item) ? "r" : "n";

        private static string DuplicatesOrNothing(IEnumerable<string> kinds)
        {
            List<string> list = kinds.ToList();
            // An empty list gives the "nothing" key unlocalized, which the message display
            // localizes.
            return list.Count > 0 ? DuplicatesText(list) : "$winemaking_table_msg_nothing";
        }

        /// <summary> The full text of the own result line: refusals and notices together. </summary>
        private void Say(Player player, string text)
        {
            // There is no player to message, so the UI is not notified either.
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center, text);
            BookUi.Notify(this, text);
        }

        /// <summary> One line per kind: "the table firmly rejects copies of this record". </summary>
        private static string DuplicatesText(List<string> kinds)
        {
            List<string> parts = new List<string>();
            // Gives at most one line per kind however many items there are, with the note line
            // first.
            if (kinds.Contains("n")) parts.Add(Localization.instance.Localize("$winemaking_table_msg_note_dup"));
            if (kinds.Contains("r")) parts.Add(Localization.instance.Localize("$winemaking_table_msg_recipe_dup"));
            return string.Join("\n", parts);
        }

        private static string RefusalText(bool format, bool unknown)
        {
            List<string> parts = new List<string>();
            if (format) parts.Add(Localization.instance.Localize("$winemaking_table_msg_format"));
            if (unknown) parts.Add(Localization.instance.Localize("$winemaking_table_msg_unknown"));
            return string.Join("\n", parts);
        }

        /// <summary>
        /// Returns day 0 when no network instance exists.
        /// </summary>
        private static int Today() =>
            ZNet.instance != null ? WineText.Day(ZNet.instance.GetTimeSeconds()) : 0;

        private void RPC_Write(long sender, ZPackage pkg)
        {
            // Only the owner changes the ZDO; any other peer that gets this request ignores it.
            if (!_nview.IsOwner()) return;

            string player = pkg.ReadString();
            int count = pkg.ReadInt();

            TableBook book = Book;
            int day = Today();
            int added = 0, duplicates = 0, unknown = 0;
            // On an unknown format no records are read, so the answer reports zeros plus the
            // format flag.
            if (book.UnknownFormat)
                WinemakingPlugin.Log.LogWarning("winemaker's table: the book has an unknown format (newer mod version?), nothing is written");
            else
            {
                // At most 1000 records are processed, whatever count the sender claims.
                for (int i = 0; i < count && i < 1000; i++)
                {
                    string record = pkg.ReadString();
                    string id = pkg.ReadString();
                    // Returns null when the record and id do not match a wine, which counts as
                    // unknown.
                    WineLore wine = TableBook.CheckRecipe(record, id);
                    // Forged by hand: the mix here does not make this wine, the record stays unknown
                    if (wine == null)
                    {
                        unknown++;
                        WinemakingPlugin.Log.LogWarning($"winemaker's table: recipe '{id}' ({record}) from {player} is refused: the mix does not make this wine here");
                    }
                    else if (book.AddRecipe(wine, day, player))
                        added++;
                    else
                        duplicates++;
                }
            }

            // Saves only when something was added, so pure duplicates leave the ZDO untouched.
            if (added > 0) Save(book);

            WinemakingPlugin.Log.LogInfo($"winemaker's table: {player} wrote {added} of {count} recipes (day {day}; already in the book {duplicates}, unknown {unknown}" + (book.UnknownFormat ? ", unknown book format" : "") + ")");

            // Layout: added, duplicates, unknown, format flag. RPC_WriteResult reads them in this
            // order.
            ZPackage answer = new ZPackage();
            answer.Write(added);
            answer.Write(duplicates);
            answer.Write(unknown);
            answer.Write(book.UnknownFormat);
            // Answers only the requester.
            _nview.InvokeRPC(sender, RpcWriteResult, answer);
        }

        private void RPC_Insert(long sender, ZPackage pkg)
        {
            if (!_nview.IsOwner()) return;

            string player = pkg.ReadString();
            int count = pkg.ReadInt();

            TableBook book = Book;
            ZPackage answer = new ZPackage();
            // Despite its name, duplicates holds every refused record. reject holds the reason for
            // each at the same index.
            List<string> inserted = new List<string>(), duplicates = new List<string>();
            List<string> reject = new List<string>();

            int day = Today();
            for (int i = 0; i < count && i < 1000; i++)
            {
                string kind = pkg.ReadString();
                string id = pkg.ReadString();
                string refuse = null;
                // A book in a format this version does not know cannot be written to
                if (book.UnknownFormat) refuse = RefusedFormat;
                else if (kind == "r")
                {
                    WineLore wine = Lore.Wine(id);
                    if (wine == null) refuse = RefusedUnknown;
                    else if (!book.AddBook(wine, day, player)) refuse = RefusedDuplicate;
                    else book.AddRecipe(wine, day, player);
                }
                else if (kind == "n")
                {
                    LoreNote note = Lore.Note(id);
                    refuse = note == null ? RefusedUnknown : book.AddNote(note, day, player) ? null : RefusedDuplicate;
                }
                else refuse = RefusedUnknown;

                if (refuse == null) inserted.Add(kind + "|" + id);
                else { duplicates.Add(kind + "|" + id); reject.Add(refuse); }
            }

            // Saves only when at least one record went in.
            if (inserted.Count > 0) Save(book);

            // Layout: inserted count and records, refused count and records, reason count and
            // reasons. RPC_InsertResult reads them in this order.
            answer.Write(inserted.Count);
            foreach (string r in inserted) answer.Write(r);
            answer.Write(duplicates.Count);
            foreach (string r in duplicates) answer.Write(r);
            answer.Write(reject.Count);
            foreach (string r in reject) answer.Write(r);
            WinemakingPlugin.Log.LogInfo($"winemaker's table: {player} inserted {inserted.Count} of {count} records (day {day}): {string.Join(", ", inserted)}"
                + (duplicates.Count > 0 ? "; refused " + string.Join(", ", duplicates.Select((r, i) => r + " (" + reject[i] + ")")) : ""));
            _nview.InvokeRPC(sender, RpcInsertResult, answer);
        }

        private void Save(TableBook book)
        {
            string raw = book.Serialize();
            if (raw == null) return;  // cannot parse the existing text: does not overwrite the piece's data
            _nview.GetZDO().Set(TableBook.Key, raw);

            // The book is parsed again on the next read
            _bookRaw = null;
            _book = null;
        }

        private void RPC_WriteResult(long sender, ZPackage pkg)
        {
            // Clears the wait first, so the UI unlocks even if the player is gone below.
            _writeSent = -1f;

            int added = pkg.ReadInt();
            int duplicates = pkg.ReadInt();
            int unknown = pkg.ReadInt();
            bool format = pkg.ReadBool();
            LastWriteAdded = added;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Combines the format and unknown lines; it is empty when neither applies.
            string reason = RefusalText(format, unknown > 0);
            // Example: added 2 and unknown 1 give the "written 2" line plus the unknown line.
            // Nothing added and no reason gives "nothing".
            string text = added > 0
                ? Localization.instance.Localize("$winemaking_table_msg_written", added.ToString())
                  + (reason.Length > 0 ? "\n" + reason : "")
                : reason.Length > 0 ? reason : Localization.instance.Localize("$winemaking_table_msg_nothing");
            Say(player, text);
            WinemakingPlugin.Log.LogInfo($"winemaker's table: written {added}, already in the book {duplicates}, unknown {unknown}" + (format ? ", unknown book format" : ""));
            BookUi.Refresh(this);
        }

        private void RPC_InsertResult(long sender, ZPackage pkg)
        {
            // Clears the wait before any early return.
            _insertSent = -1f;

            Player player = Player.m_localPlayer;

            int inserted = pkg.ReadInt();
            List<string> inserts = new List<string>();
            for (int i = 0; i < inserted; i++) inserts.Add(pkg.ReadString());
            int dup = pkg.ReadInt();
            List<string> dups = new List<string>();
            for (int i = 0; i < dup; i++) dups.Add(pkg.ReadString());
            int rejectCount = pkg.ReadInt();
            List<string> reasons = new List<string>();
            for (int i = 0; i < rejectCount; i++) reasons.Add(pkg.ReadString());
            // Diagnostics are set before the null-player return, so they reflect the owner's
            // answer anyway.
            LastInsertAccepted = inserts.Count;
            LastInsertRejected = dups.Count + _pendingDuplicates.Count;

            if (player == null) return;
            Inventory inv = player.GetInventory();
            int learned = 0;
            foreach (string record in inserts)
            {
                // A record looks like "r|id": the kind is the first character and the id starts
                // after the separator at index 2.
                string kind = record.Substring(0, 1), id = record.Substring(2);
                // Removes only the first matching item for each inserted record, which is one item
                // per accepted record.
                ItemDrop.ItemData item = inv.GetAllItems().FirstOrDefault(it =>
                    kind == "r" ? LoreItems.RecipeIdOf(it) == id : LoreItems.NoteIdOf(it) == id);
                if (item != null) inv.RemoveItem(item);
                // Only recipe books teach the recipe, and only a newly learned one is counted.
                if (kind == "r" && Lore.Learn(player, Lore.Wine(id)))
                    learned++;
            }

            List<string> refusedWhy = reasons.ToList();
            // A refused record counts as a duplicate when its reason is "dup" or no reason exists
            // at its index. Example: refused ["n|a","r|b"] with reasons ["dup","unknown"] adds "n"
            // only.
            List<string> allDups = _pendingDuplicates.Concat(dups.Where((s, i) => i >= refusedWhy.Count || refusedWhy[i] == RefusedDuplicate).Select(s => s.Substring(0, 1))).ToList();
            bool format = refusedWhy.Contains(RefusedFormat);
            bool unknown = refusedWhy.Contains(RefusedUnknown);
            // Every item refused locally or by the owner stays in the inventory.
            int kept = _pendingDuplicates.Count + dups.Count;
            // Clears the pending refusals once they have been reported.
            _pendingDuplicates = new List<string>();

            List<string> messages = new List<string>();
            if (inserts.Count > 0) messages.Add(Localization.instance.Localize("$winemaking_table_msg_inserted", inserts.Count.ToString()));
            if (allDups.Count > 0) messages.Add(DuplicatesText(allDups));
            string reason = RefusalText(format, unknown);
            if (reason.Length > 0) messages.Add(reason);
            Say(player, messages.Count > 0
                ? string.Join("\n", messages)
                : Localization.instance.Localize("$winemaking_table_msg_nothing"));
            WinemakingPlugin.Log.LogInfo($"winemaker's table: inserted {inserts.Count}, kept in inventory {kept} (duplicates {allDups.Count}, " +
                $"unknown {refusedWhy.Count(r => r == RefusedUnknown)}, unknown book format {format}), learned {learned} recipes");
            BookUi.Refresh(this);
        }
    }

    [HarmonyPatch]
    internal static class TablePatches
    {
        // A table whose book holds anything cannot be removed
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static void CanBeRemoved(Piece __instance, ref bool __result)
        {
            // Only turns a true result into false, so a piece the game already refuses to remove
            // is left as it is.
            if (__result && __instance.TryGetComponent(out WinemakerTable table) && !table.CanBeRemoved)
                __result = false;
        }
    }

    internal sealed class WinemakerTableFeature : Feature
    {
        /// <summary>
        /// Sets the position of this feature in the shared feature order.
        /// </summary>
        public override int Order => 80;

        public override void BindConfig(ConfigFile config) => TableConfig.Bind(config);

        public override void Patch(Harmony harmony)
        {
            // Applies every patch class this feature depends on, including the removal guard
            // above.
            harmony.PatchAll(typeof(LorePatches));
            harmony.PatchAll(typeof(ChestLoot));
            harmony.PatchAll(typeof(BookUiGuard));
            harmony.PatchAll(typeof(TablePatches));
        }

        public override void RegisterPrefabs()
        {
            // Lore is frozen before the lore items and the table prefab are registered, so they
            // see the final set of wines and notes.
            Lore.Freeze();
            LoreItems.Register();
            TablePrefab.Register();
            WinemakingPlugin.Log.LogInfo("registered Winemaking_WinemakerTable, Winemaking_RecipeBook, Winemaking_RecipeNote");
        }

        public override void AddTranslations(Dictionary<string, string> en, Dictionary<string, string> ru)
        {
            // English and Russian texts are added for the table, lore and crafting strings.
            TableTexts.Add(en, ru);
            LoreTexts.Add(en, ru);
            CraftTexts.Add(en, ru);
        }
    }
}
