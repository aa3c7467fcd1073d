using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Winemaking.Features.Press
{
    /// <summary>
    /// The storage rule for a press: fruit and additives in, within their limits, and only
    /// by the owner.
    ///
    /// <para>Enforced at the <c>Inventory</c> boundary (<c>AddItem</c>, <c>MoveItemToThis</c>,
    /// <c>StackAll</c>, the removals) and at <c>InventoryGrid.DropItem</c>, rather than per
    /// UI path, so every route into a vat meets the same rule.</para>
    /// </summary>
    internal static class PressInventory
    {
        /// <summary>
        /// Keyed by inventory object; an entry stays until `Unregister` is called for it.
        /// </summary>
        private static readonly Dictionary<Inventory, PressVat> Vats = new Dictionary<Inventory, PressVat>();

        /// <summary>Walk past the rule for one move of our own doing.</summary>
        [ThreadStatic] private static int s_bypass;

        internal static int Refusals;
        internal static string LastRefusal = "";

        public static BypassScope Bypass()
        {
            s_bypass++;
            // Meant for `using`, so the count drops again even when the move throws.
            return new BypassScope();
        }

        internal struct BypassScope : IDisposable
        {
            public void Dispose() { s_bypass--; }
        }

        internal static bool Bypassed => s_bypass > 0;

        public static void Register(Inventory inv, PressVat vat) { Vats[inv] = vat; }
        public static void Unregister(Inventory inv) { if (inv != null) Vats.Remove(inv); }

        public static PressVat VatOf(Inventory inv)
        {
            return inv == null || !Vats.TryGetValue(inv, out PressVat v) || v == null ? null : v;
        }

        /// <summary>
        /// Somebody else's press: a vat this client does not own.
        /// </summary>
        public static bool Foreign(Inventory inv)
        {
            // A bypassed move is never counted as foreign, even into another player's vat.
            if (Bypassed) return false;
            PressVat vat = VatOf(inv);
            if (vat == null || vat.IsOwner) return false;
            Refusals++;
            LastRefusal = "not the owner";
            return true;
        }

        /// <summary>
        /// Whether <paramref name="item"/> may go into a vat, and how many of it fit.
        /// <paramref name="exclude"/> is a stack that is leaving the vat and is not counted.
        /// </summary>
        public static bool Allows(PressVat vat, Inventory slots, ItemDrop.ItemData item,
                                  ItemDrop.ItemData exclude, out int room, out string refusal)
        {
            room = 0;
            if (!vat.AcceptsItems(out refusal)) return false;

            int fruit = 0;
            int[] additives = AdditiveCounts.New();
            foreach (ItemDrop.ItemData it in slots.GetAllItems())
            {
                // The stack leaving in a swap is skipped, so the room counts what the vat will
                // hold afterwards.
                if (it == exclude) continue;
                if (VesselItem.Is(it))
                {
                    // The vessel has to be taken out before anything else goes in.
                    refusal = "$winemaking_press_msg_takefirst";
                    return false;
                }
                if (Fruit.Of(it) != null) { fruit += it.m_stack; continue; }
                Additive a = Additive.Of(it);
                if (a != null) additives[a.Index] += it.m_stack;
            }

            Additive add = Additive.Of(item);
            if (add != null)
            {
                // A new kind needs one of the two additive slots; the amount has its own ceiling.
                if (additives[add.Index] == 0 && AdditiveCounts.Kinds(additives) >= PressRules.MaxAdditiveKinds)
                {
                    refusal = "$winemaking_press_msg_addkinds";
                    return false;
                }
                // Additives share one ceiling of 6 across both kinds; with 2 of one and 3 of the
                // other, room is 1.
                room = PressRules.MaxAdditives - AdditiveCounts.Total(additives);
                if (room <= 0) { refusal = "$winemaking_press_msg_addfull"; return false; }
                refusal = null;
                return true;
            }

            if (Fruit.Of(item) == null)
            {
                refusal = "$winemaking_press_msg_notfruit";
                return false;
            }
            // Fruit of any kind shares a ceiling of 36; with 30 inside, room is 6.
            room = PressRules.Capacity - fruit;
            if (room <= 0) { refusal = "$winemaking_press_msg_full"; return false; }
            refusal = null;
            return true;
        }

        /// <summary>
        /// The message for a stack that does not fit: additives and fruit each have their own.
        /// </summary>
        internal static string FullRefusal(ItemDrop.ItemData item)
        {
            return Additive.Of(item) != null
                ? "$winemaking_press_msg_addfull"
                : "$winemaking_press_msg_full";
        }

        /// <summary>Fruit or an additive.</summary>
        public static bool IsIngredient(ItemDrop.ItemData item)
        {
            return Fruit.Of(item) != null || Additive.Of(item) != null;
        }

        /// <summary>Say why, on the screen and in the refusal stats.</summary>
        internal static void Refuse(string refusal)
        {
            Refusals++;
            LastRefusal = refusal;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusal);
        }

        private static bool AllowsWhole(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            PressVat vat = VatOf(inv);
            // Inventories that are not vats are never checked here.
            if (vat == null || Bypassed) return true;
            if (Foreign(inv)) return false;
            // Lifting a stack out is not putting anything in, and must not be asked whether
            // there is room to have it back.
            if (inv.ContainsItem(item)) return true;
            if (!Allows(vat, inv, item, null, out int room, out string refused))
            {
                Refuse(refused);
                return false;
            }
            // The whole stack is refused rather than moving what fits.
            if (Mathf.Min(amount, item.m_stack) > room)
            {
                Refuse(FullRefusal(item));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves up to <paramref name="n"/> of a stack into part-filled or free slots and
        /// returns how many moved.
        /// </summary>
        public static int MovePartial(Inventory slots, Inventory from, ItemDrop.ItemData item, int n)
        {
            int moved = 0;
            // Loops because one target slot may take only part of the stack before the next is
            // needed.
            while (moved < n && item.m_stack > 0)
            {
                Vector2i pos = SlotFor(slots, item, out int space);
                if (pos.x < 0) break;
                int before = item.m_stack;
                int take = Mathf.Min(n - moved, space);
                // A failed call that still moved part of the stack counts as progress; only a call
                // that moved nothing ends the loop.
                if (!slots.MoveItemToThis(from, item, take, pos.x, pos.y)
                    && item.m_stack == before) break;
                moved += before - item.m_stack;
            }
            return moved;
        }

        /// <summary>
        /// A part-filled stack of the same kind to top up, else the next open cell.
        /// </summary>
        private static Vector2i SlotFor(Inventory slots, ItemDrop.ItemData item, out int space)
        {
            // Fill a part-stack first.
            foreach (ItemDrop.ItemData mine in slots.GetAllItems())
            {
                // The stack itself is skipped so it is never topped up with itself.
                if (mine == item || !mine.IsSameType(item)) continue;
                if (mine.m_stack >= mine.m_shared.m_maxStackSize) continue;
                space = mine.m_shared.m_maxStackSize - mine.m_stack;
                return mine.m_gridPos;
            }
            for (int y = 0; y < slots.GetHeight(); y++)
                for (int x = 0; x < slots.GetWidth(); x++)
                    if (slots.GetItemAt(x, y) == null)
                    {
                        space = item.m_shared.m_maxStackSize;
                        return new Vector2i(x, y);
                    }
            space = 0;
            // (-1, -1) means full: no part-stack to top up and no free cell.
            return new Vector2i(-1, -1);
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
                typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
            private static bool AddItemAt(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
            {
                if (AllowsWhole(__instance, item, amount)) return true;
                // Setting `__result` and returning false skips the game's method and reports the
                // add as failed.
                __result = false; return false;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
            private static bool AddItem(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || AllowsWhole(__instance, item, item.m_stack)) return true;
                __result = false; return false;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
                typeof(ItemDrop.ItemData), typeof(Vector2i))]
            private static bool AddItemPos(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || AllowsWhole(__instance, item, item.m_stack)) return true;
                __result = false; return false;
            }

            // A stack bigger than the room left moves what fits and stays put with the rest.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
                typeof(Inventory), typeof(ItemDrop.ItemData))]
            private static bool MoveItemToThis(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
            {
                // Ownership is checked on both sides, so nothing leaves or enters a foreign vat
                // this way.
                if (Foreign(__instance) || Foreign(fromInventory)) return false;
                PressVat vat = VatOf(__instance);
                // A move within one vat is only a rearrangement and is not checked.
                if (vat == null || Bypassed || item == null || fromInventory == __instance) return true;
                if (!Allows(vat, __instance, item, null, out int room, out string refusal))
                {
                    Refuse(refusal);
                    return false;
                }
                if (item.m_stack <= room) return true;
                MovePartial(__instance, fromInventory, item, room);
                // The game's method is skipped after the partial move, so the rest stays in the
                // source.
                Refuse(FullRefusal(item));
                return false;
            }

            // Stacks into a vat only what it allows, moving the fitting part of each stack.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
            private static bool StackAll(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
            {
                if (Foreign(__instance) || Foreign(fromInventory)) { __result = 0; return false; }
                PressVat vat = VatOf(__instance);
                if (vat == null || Bypassed) return true;

                int moved = 0;
                string refused = null;
                // Copied first because moving items changes the source list during the loop.
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
                {
                    // Like the game's stack-all, only kinds already in the vat are pulled in.
                    if (!__instance.ContainsItemByName(it.m_shared.m_name)) continue;
                    if (Player.m_localPlayer != null && Player.m_localPlayer.IsItemEquiped(it)) continue;
                    if (!Allows(vat, __instance, it, null, out int room, out string why))
                    {
                        // Non-fruit items are expected in a player's inventory and are skipped
                        // without a message; only the first other refusal is shown.
                        if (why != "$winemaking_press_msg_notfruit" && refused == null) refused = why;
                        continue;
                    }
                    moved += MovePartial(__instance, fromInventory, it, Mathf.Min(it.m_stack, room));
                }
                if (message && Player.m_localPlayer != null)
                {
                    if (refused != null) Refuse(refused);
                    else Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
                }
                __result = moved;
                // Always skips the game's stack-all, whose result would ignore the limits.
                return false;
            }

            // Drags in the inventory grid. A drag within one vat is a sort and passes; a drag into
            // a vat is checked against it, and a swap out of a vat checks the stack coming back.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
            private static bool DropItem(InventoryGrid __instance, Inventory fromInventory,
                ItemDrop.ItemData item, ref int amount, Vector2i pos, ref bool __result, out bool __state)
            {
                __state = false;
                Inventory to = __instance.GetInventory();
                PressVat destination = VatOf(to);
                PressVat source = VatOf(fromInventory);
                if ((destination == null && source == null) || Bypassed || item == null) return true;
                if (Foreign(to) || Foreign(fromInventory)) { __result = false; return false; }

                if (to == fromInventory)
                {
                    // Paired with the decrement in `DropItemDone` through `__state`; a sort inside
                    // one vat must not be refused by the limits.
                    s_bypass++; __state = true;
                    return true;
                }

                // Whether the game will exchange the dropped stack with the one in the slot.
                ItemDrop.ItemData existing = to.GetItemAt(pos.x, pos.y);
                // Mirrors when a whole stack dropped on a different, full-stack or other-quality
                // item is exchanged rather than merged.
                bool swap = existing != null && existing != item && item.m_stack == amount
                    && (existing.m_shared.m_name != item.m_shared.m_name
                        || (item.m_shared.m_maxQuality > 1 && existing.m_quality != item.m_quality)
                        || existing.m_shared.m_maxStackSize == 1);

                if (destination != null)
                {
                    if (!Allows(destination, to, item, swap ? existing : null, out int room, out string refusal))
                    {
                        Refuse(refusal);
                        __result = false;
                        return false;
                    }
                    if (swap)
                    {
                        // A swap moves the whole stack, so it is refused rather than shortened.
                        if (item.m_stack > room)
                        {
                            Refuse(FullRefusal(item));
                            __result = false;
                            return false;
                        }
                    }
                    else if (amount > room)
                    {
                        // Take what fits and leave the rest under the cursor.
                        amount = room;
                        Refuse(FullRefusal(item));
                    }
                    return true;
                }

                if (swap)
                {
                    // The stack in the slot goes back into the source vat.
                    if (!Allows(source, fromInventory, existing, item, out int back, out string refusal)
                        || existing.m_stack > back)
                    {
                        // `refusal` is null when the kind is allowed but the amount is too big.
                        Refuse(refusal ?? FullRefusal(existing));
                        __result = false;
                        return false;
                    }
                }
                return true;
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
            private static void DropItemDone(bool __state)
            {
                // `DropItem` has more than one way out, so the matching undo is a finalizer.
                if (__state) s_bypass--;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
                typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
            private static bool MoveItemToThisAt(Inventory __instance, Inventory fromInventory, ref bool __result)
            {
                if (Foreign(__instance) || Foreign(fromInventory)) { __result = false; return false; }
                return true;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
            private static bool MoveAll(Inventory __instance, Inventory fromInventory)
            {
                return !Foreign(__instance) && !Foreign(fromInventory);
            }

            // Nothing is taken out of somebody else's vat.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData))]
            private static bool RemoveItem(Inventory __instance, ref bool __result)
            {
                return KeepForeign(__instance, ref __result);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData), typeof(int))]
            private static bool RemoveItemAmount(Inventory __instance, ref bool __result)
            {
                return KeepForeign(__instance, ref __result);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(int))]
            private static bool RemoveItemIndex(Inventory __instance, ref bool __result)
            {
                return KeepForeign(__instance, ref __result);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem))]
            private static bool RemoveOneItem(Inventory __instance, ref bool __result)
            {
                return KeepForeign(__instance, ref __result);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
                typeof(string), typeof(int), typeof(int), typeof(bool))]
            private static bool RemoveItemByName(Inventory __instance)
            {
                return !Foreign(__instance);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveAll))]
            private static bool RemoveAll(Inventory __instance)
            {
                return !Foreign(__instance);
            }

            private static bool KeepForeign(Inventory inv, ref bool result)
            {
                if (Foreign(inv)) { result = false; return false; }
                return true;
            }

            // Loading an inventory is exempt from the rule.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
            private static void LoadStart() { s_bypass++; }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage))]
            private static void LoadDone() { s_bypass--; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage), typeof(bool))]
            private static void LoadStartOld() { s_bypass++; }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage), typeof(bool))]
            private static void LoadDoneOld() { s_bypass--; }

            // A vat is reloaded when it is opened.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
            private static void SetInUse(Container __instance, bool inUse)
            {
                if (inUse && !__instance.IsInUse() && VatOf(__instance.GetInventory()) != null)
                    PressVat.Reload(__instance);
            }
        }
    }
}
