/*
 * Exercises the grape press inside a booted game world. The tests cover building the piece,
 * loading fruit and additives through its container window or by using items on it, and starting a
 * batch. They also tread the batch to completion, read the finished vessel's must data and
 * tooltip, and check removal, ownership and work-report limits. Each test wraps the nested Press
 * helper in a using block, so the player, press, window and loose drops are reset before and
 * after. Batch state is read back from the press's ZDO. The static Vessel and Must helpers build
 * vessels from hand-written custom data, so tooltip and validation paths can be checked without
 * pressing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Winemaking.Core;
using Winemaking.Features.Press;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class PressTests
    {
        /// <summary>
        /// The prefab name is what gets added to inventories, while counts are always taken by the
        /// variety's item token, GrapeToken.
        /// </summary>
        private static readonly string Grape = GrapeVariety.Light.GrapePrefab;
        /// <summary>
        /// Assertions compare against localized text, so tokens and messages are run through the
        /// same localization the player sees.
        /// </summary>
        private static string Text(string token) => Localization.instance.Localize(token);
        /// <summary>
        /// Reads the most recent HUD message, so each check of it must directly follow the action
        /// that should have produced it.
        /// </summary>
        private static string LastMessage => MessageHud.instance.Shown.Last().text;

        /// <summary>
        /// xUnit creates a new class instance for every test, so World.Boot() runs before each one.
        /// </summary>
        public PressTests() => World.Boot();

        /// <summary>A press the local player builds with the hammer, then stands in;
        /// disposing takes the press, the window, the player's things and the world's drops away.</summary>
        internal sealed class Press : IDisposable
        {
            /// <summary>
            /// May become null after a test breaks the piece; Unity's overloaded equality treats
            /// the destroyed object as null, which Dispose relies on.
            /// </summary>
            public readonly GameObject Go;
            public readonly Player Player = World.Player;
            public Press()
            {
                // Clearing first keeps a previous test's open window, leg armour, bag contents or
                // drops from leaking into this one.
                Clear();
                // The player starts 4 m in front of where the press is built, then Stand moves
                // them onto the floor centre.
                Player.transform.position = new Vector3(40f, 32f, 36f);
                Go = World.Build(PressFeature.PiecePrefabName, new Vector3(40f, 32f, 40f));
                Stand(Vector3.zero, true);
                // One step lets the freshly built press run before a test acts on it.
                Host.Step();
            }

            public Interactable Vat => Go.GetComponent<Interactable>();
            public ZDO Zdo => Go.GetComponent<ZNetView>().GetZDO();
            public Inventory Slots => Go.GetComponentInChildren<Container>().GetInventory();
            public Inventory Bag => Player.GetInventory();
            /// <summary>
            /// Zero means no batch is running; tests see it before Start and again once a batch
            /// finishes.
            /// </summary>
            public long Batch => Zdo.GetLong(PressSnapshot.KeyBatch);
            public float Work => Zdo.GetFloat(PressSnapshot.KeyWork);

            /// <summary>Where the player stands, from the vat's floor, and whether on it (as physics would tell).</summary>
            public void Stand(Vector3 offset, bool onFloor)
            {
                // TransformPoint uses the press's local frame, so offsets follow its rotation;
                // offset (3, 0, 0) puts the player 3 m along its right axis at floor height.
                Player.transform.position = Go.transform.TransformPoint(new Vector3(0f, PressGeometry.FloorY, 0f) + offset);
                // Grounding and the ground collider are set by hand in place of physics, so the
                // vat sees the player standing on its floor mesh.
                Player.m_onGround = onFloor;
                Player.m_lastGroundCollider = Go.transform.Find("colliders/floor").GetComponent<Collider>();
            }

            /// <summary>Drags n of an item from the bag onto the first free cell of the open press window.</summary>
            public bool Put(string prefab, int n)
            {
                // The stack must exist in the bag first, because DropItem moves items from a
                // source inventory.
                ItemDrop.ItemData item = Bag.AddItem(prefab, n, 1, 0, 0, "");
                // The drop goes through the window's container grid, so the window is opened when
                // no container is shown.
                if (InventoryGui.instance.m_currentContainer == null) Vat.Interact(Player, false, false);
                // Picks the first empty cell of the single 8-wide row; First throws if all eight
                // cells are taken.
                int x = Enumerable.Range(0, 8).First(i => Slots.GetItemAt(i, 0) == null);
                // DropItem's result is returned, so tests can assert false when the press refuses
                // an item.
                return InventoryGui.instance.m_containerGrid.DropItem(Bag, item, n, new Vector2i(x, 0));
            }

            public Button StartButton
            {
                get
                {
                    // Stepping first gives the window a frame to refresh the button's state and
                    // label before it is read.
                    Host.Step();
                    // The button is looked up by name as a sibling of the take-all button.
                    return InventoryGui.instance.m_takeAllButton.transform.parent.Find(PressWindow.StartButtonName).GetComponent<Button>();
                }
            }

            public void Start()
            {
                if (InventoryGui.instance.m_currentContainer == null) Vat.Interact(Player, false, false);
                StartButton.onClick.Invoke();
            }

            /// <summary>Runs circles on the vat floor at 4 m/s, jumping every two seconds (0.9 s in the air).</summary>
            public void Tread(float seconds, Func<bool> until = null)
            {
                // Each frame stands for 0.05 s, so Tread(4f) runs 80 frames. The until check runs
                // before every frame, which lets a caller stop as soon as a batch finishes.
                for (int frame = 0; frame < seconds / 0.05f && (until == null || !until()); frame++)
                {
                    // k repeats every 40 frames, one two-second jump cycle.
                    int k = frame % 40;
                    // The angle grows 0.2 rad per frame on a 1 m circle: 0.2 m per 0.05 s is 4
                    // m/s. Lift is a half sine over frames 0–17 (0.9 s), peaking at 1 m near k =
                    // 9.
                    float a = frame * 0.2f, lift = k < 18 ? Mathf.Sin(Mathf.PI * k / 18f) : 0f;
                    // The player is grounded only on the take-off frame and from frame 18 on, so
                    // every cycle has exactly one landing.
                    Stand(new Vector3(Mathf.Cos(a), lift, Mathf.Sin(a)), k == 0 || k >= 18);
                    if (k == 0) Player.Jump();
                    Host.Step();
                }
                Stand(Vector3.zero, true);
            }

            private void Clear()
            {
                InventoryGui.instance.Hide();
                Player.UnequipItem(Player.m_legItem);
                Player.GetInventory().RemoveAll();
                // Loose drops are destroyed so that the breaking test counts only what the press
                // itself dropped.
                foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>()) ZNetScene.instance.Destroy(drop.gameObject);
            }

            public void Dispose()
            {
                Clear();
                if (Go != null) ZNetScene.instance.Destroy(Go);
                Player.transform.position = new Vector3(0f, 32f, 0f);
            }
        }

        /// <summary>
        /// The one-cell inventory only serves to create the item; the given pairs are written into
        /// its custom data as strings.
        /// </summary>
        private static ItemDrop.ItemData Vessel(Dictionary<string, string> data)
        {
            var inv = new Inventory("test", null, 1, 1);
            ItemDrop.ItemData vessel = inv.AddItem(VesselItem.PrefabName, 1, 1, 0, 0, "");
            foreach (var kv in data) vessel.m_customData[kv.Key] = kv.Value;
            return vessel;
        }

        /// <summary>
        /// Builds version, 3 portions, batch "AB" and a count for every legacy fruit, with light
        /// set to the given number and the rest to 0. Extra pairs overwrite or add keys, so
        /// Must("1", 12, ("winemaking.must.portions", "0")) replaces the portions.
        /// </summary>
        private static Dictionary<string, string> Must(string version, int light, params (string key, string value)[] extra)
        {
            var d = new Dictionary<string, string> { ["winemaking.must.version"] = version, ["winemaking.must.portions"] = "3", ["winemaking.must.batch"] = "AB" };
            foreach (Fruit f in Fruit.Legacy) d["winemaking.must." + f.Id] = f.Id == "light" ? light.ToString() : "0";
            foreach (var (key, value) in extra) d[key] = value;
            return d;
        }

        private static string Tooltip(ItemDrop.ItemData item) => Text(ItemDrop.ItemData.GetTooltip(item, 1, false, 0));

        /// <summary>
        /// Checks the registered prefabs without building them. The piece keeps no Fermenter, LOD
        /// group or "new" visuals, has a floor mesh collider, a hidden fill and an 8×1 container.
        /// The vessel is a single-stack material.
        /// </summary>
        [Fact]
        public void ThePressIsAHammerPieceClonedFromTheFermenterAndTheVesselAnItem()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(PressFeature.PiecePrefabName);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal("Grape press", Text(piece.m_name));
            Assert.Contains(prefab, PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
            Assert.Equal(new[] { "FineWood", "RoundLog", "BronzeNails" }, piece.m_resources.Select(r => r.m_resItem.name));
            Assert.NotNull(piece.m_icon);
            Assert.Null(prefab.GetComponent<Fermenter>());
            Assert.Null(prefab.GetComponent<LODGroup>());
            Assert.Null(prefab.GetComponent<WearNTear>().m_new);
            Assert.Null(prefab.transform.Find("new"));
            Assert.NotNull(prefab.transform.Find("model/wood").GetComponent<MeshRenderer>().sharedMaterial);
            Assert.NotNull(prefab.transform.Find("colliders/floor").GetComponent<MeshCollider>());
            Assert.False(prefab.transform.Find("fill").gameObject.activeSelf);
            Container slots = prefab.transform.Find("slots").GetComponent<Container>();
            Assert.Equal((8, 1), (slots.m_width, slots.m_height));
            Assert.NotNull(prefab.GetComponent<PressVat>());

            ItemDrop.ItemData.SharedData vessel = ObjectDB.instance.GetItemPrefab(VesselItem.PrefabName).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Vessel of raw must", Text(vessel.m_name));
            Assert.Equal((1, 0f, ItemDrop.ItemData.ItemType.Material), (vessel.m_maxStackSize, vessel.m_food, vessel.m_itemType));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(VesselItem.PrefabName).transform.Find("must_vessel/mug"));
            Assert.Null(ObjectDB.instance.GetItemPrefab(VesselItem.PrefabName).transform.Find("stew"));
        }

        [Fact]
        public void ThePressIsLoadedByHandThroughItsContainerWindow()
        {
            using var press = new Press();
            // Aims at the floor 1.5 m forward and presses the Use key, the same input path a
            // player takes.
            World.Aim(press.Go.transform.TransformPoint(new Vector3(0f, PressGeometry.FloorY, 1.5f)));
            World.Press("Use");
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(press.Slots, InventoryGui.instance.m_currentContainer.GetInventory());

            // 40 grapes dragged in: 36 go in, 4 stay on the cursor's stack, and the player is told.
            Assert.True(press.Put(Grape, 40));
            // 36 is the vat's fruit capacity.
            Assert.Equal(36, press.Slots.CountItems(GrapeVariety.Light.GrapeToken));
            Assert.Equal(4, press.Bag.CountItems(GrapeVariety.Light.GrapeToken));
            Assert.Equal("The vat is full (36 fruits)", LastMessage);
            // What isn't fruit or an additive stays out.
            Assert.False(press.Put("FineWood", 1));
            Assert.Equal("This can't be pressed", LastMessage);
            // Taking all gives them back.
            InventoryGui.instance.m_takeAllButton.onClick.Invoke();
            Assert.Equal(0, press.Slots.NrOfItems());
            Assert.Equal(40, press.Bag.CountItems(GrapeVariety.Light.GrapeToken));
        }

        [Fact]
        public void UsingAnItemOnThePressPutsInExactlyOne()
        {
            using var press = new Press();
            // Using a stack of 3 moves exactly one, leaving 2 in the bag.
            ItemDrop.ItemData grapes = press.Bag.AddItem(Grape, 3, 1, 0, 0, "");
            Assert.True(press.Vat.UseItem(press.Player, grapes));
            Assert.Equal(1, press.Slots.CountItems(GrapeVariety.Light.GrapeToken));
            Assert.Equal(2, press.Bag.CountItems(GrapeVariety.Light.GrapeToken));
            Assert.Equal($"Added 1 × {Text(GrapeVariety.Light.GrapeToken)} (1 / 36)", LastMessage);

            Assert.True(press.Vat.UseItem(press.Player, press.Bag.AddItem("FineWood", 1, 1, 0, 0, "")));
            Assert.Equal("This can't be pressed", LastMessage);
            // 1 + 35 fills the vat to 36, so the next use only reports that it is full.
            Assert.True(press.Put(Grape, 35));
            Assert.True(press.Vat.UseItem(press.Player, grapes));
            Assert.Equal("The vat is full (36 fruits)", LastMessage);
            Assert.Equal(36, press.Slots.CountItems(GrapeVariety.Light.GrapeToken));
        }

        [Fact]
        public void TheStartButtonTurnsTheSlotsIntoABatch()
        {
            using var press = new Press();
            press.Put(Grape, 10);
            Button start = press.StartButton;
            Assert.True(start.gameObject.activeSelf);
            // With 10 fruits the button is shown but disabled, and its label names the valid
            // counts.
            Assert.False(start.interactable);
            Assert.Equal("Needs 12, 24 or 36 fruits (now 10)", start.GetComponentInChildren<TMPro.TMP_Text>().text);
            press.Put(Grape, 2);
            // One resin and one dandelion for 12 fruits meet one additive per six fruits, in two
            // kinds of equal parts.
            press.Put("Resin", 1);
            press.Put("Dandelion", 1);
            start = press.StartButton;
            Assert.True(start.interactable);
            Assert.Equal("Start pressing · 3 portions", start.GetComponentInChildren<TMPro.TMP_Text>().text);
            // The title counts fruit only: 12, not 14 with the additives.
            Assert.Equal("Grape press · 12/36", InventoryGui.instance.m_containerName.text);

            start.onClick.Invoke();
            Assert.Equal("Pressing started: 3 portions of raw must. Run and jump inside!", LastMessage);
            Assert.False(InventoryGui.IsVisible());
            // Starting empties the slots into the ZDO.
            Assert.Equal(0, press.Slots.NrOfItems());
            Assert.NotEqual(0L, press.Batch);
            Assert.Equal("light:12", press.Zdo.GetString(PressSnapshot.KeyMix));
            // The stored order is not the order the additives went in: resin was put first, yet
            // dandelion comes first.
            Assert.Equal("dandelion:1,resin:1", press.Zdo.GetString(PressSnapshot.KeyAdds));
            // 12 fruits need 100 work for 3 portions; 24 fruits need 200 for 6, as checked further
            // down.
            Assert.Equal((100f, 3, press.Player.GetPlayerID()), (press.Zdo.GetFloat(PressSnapshot.KeyRequired), press.Zdo.GetInt(PressSnapshot.KeyPortions), press.Zdo.GetLong(PressSnapshot.KeyCrafter)));

            // While it presses, the batch is locked.
            Assert.True(press.Vat.Interact(press.Player, false, false));
            Assert.Equal("The batch is locked while pressing", LastMessage);
            Assert.False(InventoryGui.IsVisible());
            Assert.True(press.Vat.UseItem(press.Player, press.Bag.AddItem(Grape, 1, 1, 0, 0, "")));
            Assert.Equal("The batch is locked while pressing", LastMessage);
        }

        [Fact]
        public void TreadingBarefootInTheVatDoesTheWork()
        {
            using var press = new Press();
            press.Put(Grape, 12);
            press.Start();
            // Clearing the sent-RPC log means the check below sees only reports made while
            // treading.
            ZRoutedRpc.instance.Sent.Clear();
            press.Tread(4f);
            Assert.Contains(PressVat.RpcWork, ZRoutedRpc.instance.Sent);
            // Running alone earns at most 4 s × 4 m/s × 0.8 = 12.8; the landings earn the rest, within
            // the owner's 6 per second (and a first second's worth).
            Assert.InRange(press.Work, 16f, 30f);
            // The HUD text is found by name under the front GUI; stepping 4 m off the floor,
            // ungrounded, hides it within ten steps.
            Text hud = GUIManager.CustomGUIFront.transform.Find("WinemakingPressHud").GetComponent<Text>();
            Assert.True(hud.enabled);
            Assert.StartsWith($"Pressing {Mathf.FloorToInt(press.Work)}%", hud.text);
            press.Stand(new Vector3(4f, 0f, 0f), false);
            Host.Step(10);
            Assert.False(hud.enabled);

            // Shod feet earn nothing and are told why.
            press.Player.EquipItem(press.Bag.AddItem("ArmorLeatherLegs", 1, 1, 0, 0, ""));
            float before = press.Work;
            press.Tread(2f);
            Assert.Equal(before, press.Work);
            Assert.EndsWith("Take off your leg armor — grapes are pressed barefoot</color>", hud.text);
        }

        [Fact]
        public void AFinishedBatchLeavesAVesselToTakeOut()
        {
            using var press = new Press();
            press.Put(Grape, 12);
            press.Put("Resin", 2);
            press.Start();
            // Treads for up to 40 s, stopping as soon as the batch id drops to 0, which marks a
            // finished batch.
            press.Tread(40f, () => press.Batch == 0L);
            Assert.Equal(0L, press.Batch);
            // Nothing can be added while the finished vessel is still inside.
            Assert.True(press.Vat.UseItem(press.Player, press.Bag.AddItem(Grape, 1, 1, 0, 0, "")));
            Assert.Equal("Take the finished vessel first", LastMessage);

            Assert.True(press.Vat.Interact(press.Player, false, false));
            ItemDrop.ItemData vessel = Assert.Single(press.Slots.GetAllItems());
            Assert.Equal(VesselItem.PrefabName, vessel.m_dropPrefab.name);
            Assert.Equal(press.Player.GetPlayerName(), vessel.m_crafterName);
            // Dragging the vessel to bag cell (5, 3) takes it out. Its must data is then read
            // back: 3 portions, 12 light grapes and 2 resin.
            Assert.True(InventoryGui.instance.m_playerGrid.DropItem(press.Slots, vessel, 1, new Vector2i(5, 3)));
            Assert.Equal(0, press.Slots.NrOfItems());
            ItemDrop.ItemData taken = press.Bag.GetItemAt(5, 3);
            Assert.True(MustData.TryRead(taken, out MustData must, out _));
            Assert.Equal((3, 12, 2), (must.Portions, must.Counts[Fruit.ById("light").Index], must.Adds[Additive.ById("resin").Index]));
        }

        [Fact]
        public void TheVesselTooltipListsItsBatch()
        {
            // Version "3" data with 2 resin, valid for 12 fruits, so the tooltip lists portions,
            // fruit and additives.
            string tip = Tooltip(Vessel(Must("3", 12, ("winemaking.must.a.resin", "2"))));
            Assert.Contains("Portions of raw must: <color=orange>3</color>", tip);
            Assert.Contains($"Pressed from:\n  {Text(GrapeVariety.Light.GrapeToken)} <color=orange>×12</color>", tip);
            Assert.Contains($"Additives:\n  {Text("$item_resin")} <color=orange>×2</color>", tip);
            // Other items keep their tooltip.
            Assert.DoesNotContain("raw must", Tooltip(ObjectDB.instance.GetItemPrefab(Grape).GetComponent<ItemDrop>().m_itemData));
        }

        [Fact]
        public void MustDataThatFailsToReadIsShownAsInvalid()
        {
            // Each key is the error text the tooltip must show alongside the general unreadable
            // notice. For example, 12 fruits with 1 resin breaks the count rule, which needs 2.
            var cases = new Dictionary<string, Dictionary<string, string>>
            {
                ["no batch data"] = new(),
                ["unsupported format version 9"] = Must("9", 12),
                ["bad portions '0'"] = Must("1", 12, ("winemaking.must.portions", "0")),
                ["fruit total 13 is not 12, 24 or 36"] = Must("1", 13),
                ["additive 'resin' in a format without additives"] = Must("1", 12, ("winemaking.must.a.resin", "2")),
                ["format 3 without additives"] = Must("3", 12),
                ["break the rules (Count) for 12 fruits"] = Must("3", 12, ("winemaking.must.a.resin", "1")),
            };
            foreach (var (error, data) in cases)
            {
                string tip = Tooltip(Vessel(data));
                Assert.Contains("Unreadable batch data — the vessel is kept unchanged for recovery", tip);
                Assert.Contains(error, tip);
            }
        }

        [Fact]
        public void APressWithAnythingInsideCannotBeRemovedAndBreakingItDropsTheBatch()
        {
            using var press = new Press();
            Piece piece = press.Go.GetComponent<Piece>();
            Assert.True(piece.CanBeRemoved());
            press.Put(Grape, 12);
            // Any fruit in the slots, and later the running batch, blocks removal.
            Assert.False(piece.CanBeRemoved());
            press.Put("Resin", 1);
            press.Put("Dandelion", 1);
            press.Start();
            Assert.False(piece.CanBeRemoved());

            press.Go.GetComponent<WearNTear>().Destroy();
            Assert.True(press.Go == null);
            // Drops are grouped by prefab name with their stacks summed, so one expected count per
            // item.
            var dropped = Object.FindObjectsOfType<ItemDrop>().GroupBy(d => Utils.GetPrefabName(d.gameObject)).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
            // The batch, and the resources the piece recovers, as any broken piece drops them.
            var batch = new Dictionary<string, int> { [Grape] = 12, ["Resin"] = 1, ["Dandelion"] = 1 };
            // Recovered piece resources are added to the batch's counts, so a resource also
            // present in the batch is summed.
            foreach (Piece.Requirement r in piece.m_resources.Where(r => r.m_recover)) batch[r.m_resItem.name] = batch.GetValueOrDefault(r.m_resItem.name) + r.m_amount;
            Assert.Equal(batch, dropped);
        }

        [Fact]
        public void GrassStaysOutOfThePressWhichMarksItselfAndMigratesOldData()
        {
            using var press = new Press();
            Vector3 at = press.Go.transform.position;
            List<Vector3> grass = ClutterSystem.instance.m_grass;
            // Grass is cleared within 3.2 m horizontally of the press but still grows between 3.3
            // and 3.75 m, so the cleared area is bounded.
            Assert.DoesNotContain(grass, p => Utils.DistanceXZ(p, at) < 3.2f);
            Assert.Contains(grass, p => Utils.DistanceXZ(p, at) > 3.3f && Utils.DistanceXZ(p, at) < 3.75f);
            // Both flags are stored as booleans under the stable hashes of these names.
            Assert.True(press.Zdo.GetBool("MUC_Ignore".GetStableHashCode()));
            Assert.True(press.Zdo.GetBool("AzuCraftyBoxes_NoCrafty".GetStableHashCode()));

            // A press saved by the old version, loading with 5 light grapes counted in its ZDO.
            ZDO old = ZDOMan.instance.CreateNewZDO(at + Vector3.right * 10f, PressFeature.PiecePrefabName.GetStableHashCode());
            old.Set(PressSnapshot.KeyVersion, 1);
            old.Set(PressSnapshot.KeyLegacyPhase, (int)PressPhase.Loading);
            old.Set(Fruit.ById("light").LegacyPressKey, 5);
            GameObject loaded = ZNetScene.instance.CreateObject(old);
            try
            {
                Host.Step();
                // After one step the data is at version 2, the legacy count is zeroed, and its 5
                // grapes sit in the container as items.
                Assert.Equal(2, PressSnapshot.VersionOf(old));
                Assert.Equal(0, old.GetInt(Fruit.ById("light").LegacyPressKey));
                Assert.Equal(5, loaded.GetComponentInChildren<Container>().GetInventory().CountItems(GrapeVariety.Light.GrapeToken));
            }
            finally { ZNetScene.instance.Destroy(loaded); }
        }

        [Fact]
        public void BatchSizesAreTwelveTwentyFourOrThirtySix()
        {
            using var press = new Press();
            press.Put(Grape, 11);
            // 11 fruits are refused and no batch id is set.
            press.Start();
            Assert.Equal("Pressing needs exactly 12, 24 or 36 fruits (now 11)", LastMessage);
            Assert.Equal(0L, press.Batch);
            // 13 raspberries bring the total to 24, so mixed fruits count together toward the
            // batch size.
            press.Put("Raspberry", 13);
            press.Start();
            Assert.Equal((200f, 6), (press.Zdo.GetFloat(PressSnapshot.KeyRequired), press.Zdo.GetInt(PressSnapshot.KeyPortions)));
            Assert.Equal("light:11,raspberry:13", press.Zdo.GetString(PressSnapshot.KeyMix));
        }

        [Fact]
        public void AdditivesAreOnePerSixFruitsOfAtMostTwoKindsInEqualParts()
        {
            using var press = new Press();
            press.Put(Grape, 24);
            press.Put("Resin", 3);
            press.Start();
            // 24 fruits need 24 / 6 = 4 additives.
            Assert.Equal("Needs 4 additives — one per 6 fruits (now 3)", LastMessage);
            press.Put("Dandelion", 1);
            press.Start();
            // Resin 3 and dandelion 1 make 4 in total, but unequal parts.
            Assert.Equal("Two kinds of additives go in equal parts", LastMessage);
            // A third kind is refused when it is dropped, not when pressing starts.
            Assert.False(press.Put("Honey", 1));
            Assert.Equal("No more than two kinds of additives", LastMessage);
            // The six-additive cap leaves room for only 2 of the 3 dropped, so the slots hold 3
            // dandelions, equal to the 3 resin.
            Assert.True(press.Put("Dandelion", 3));
            Assert.Equal("That's 6 additives already — enough for 36 fruits", LastMessage);
            Assert.Equal(3, press.Slots.CountItems("$item_dandelion"));
            Assert.Equal(0L, press.Batch);
            // 12 more grapes make 36, which takes exactly those 6 additives.
            press.Put(Grape, 12);
            press.Start();
            Assert.Equal("dandelion:3,resin:3", press.Zdo.GetString(PressSnapshot.KeyAdds));
        }

        [Fact]
        public void OnlyTheOwnerChangesThePress()
        {
            using var press = new Press();
            press.Put(Grape, 2);
            // Handing ownership to another session id makes the local player a non-owner.
            press.Zdo.SetOwner(99L);
            try
            {
                Assert.False(press.Put(Grape, 1));
                Assert.False(press.Slots.RemoveItem(press.Slots.GetItemAt(0, 0)));
                // Stack-all into the press moves nothing while another peer owns it.
                Assert.Equal(0, InventoryGui.instance.m_currentContainer.GetInventory().StackAll(press.Bag, true));
                Assert.Equal(2, press.Slots.CountItems(GrapeVariety.Light.GrapeToken));
                // Another peer's press is asked, and nobody answers here.
                Assert.True(press.Vat.UseItem(press.Player, press.Bag.GetItem(GrapeVariety.Light.GrapeToken)));
                // After 110 steps with no answer, the request gives up with a retry message and
                // leaves the slots as they were.
                Host.Step(110);
                Assert.Equal("The press did not respond, try again", LastMessage);
                Assert.Equal(2, press.Slots.CountItems(GrapeVariety.Light.GrapeToken));
            }
            finally { press.Zdo.SetOwner(ZDOMan.GetSessionID()); }
        }

        [Fact]
        public void WorkReportsAreMeteredPerSenderAndOnlyCountFromBareFeetInTheVat()
        {
            using var press = new Press();
            press.Put(Grape, 12);
            press.Start();
            ZNetView view = press.Go.GetComponent<ZNetView>();
            // Calls the work RPC directly with a batch id, metres and a zero third value, skipping
            // the treading path.
            void Report(long batch, float meters) => view.InvokeRPC(PressVat.RpcWork, batch, meters, 0f);

            // Reporting 20 m credits only 6, and a second report at once is refused as over the
            // rate.
            Report(press.Batch, 20f);
            Assert.Equal(6f, press.Work, 3);
            Report(press.Batch, 20f);
            Assert.Equal(6f, press.Work, 3);
            Assert.Equal("rate limit", PressVat.LastWorkReject);
            // After 20 steps a new report credits another 6, making 12.
            Host.Step(20);
            Report(press.Batch, 20f);
            Assert.Equal(12f, press.Work, 3);

            Host.Step(40);
            // A wrong batch id, a sender off the floor and ungrounded, or one wearing leg armour
            // are each refused with their own reason, and the work stays at 12.
            Report(press.Batch + 1, 20f);
            Assert.Equal("other batch", PressVat.LastWorkReject);
            press.Stand(new Vector3(3f, 0f, 0f), false);
            Report(press.Batch, 20f);
            Assert.Equal("sender outside the vat", PressVat.LastWorkReject);
            press.Stand(Vector3.zero, true);
            press.Player.EquipItem(press.Bag.AddItem("ArmorLeatherLegs", 1, 1, 0, 0, ""));
            Report(press.Batch, 20f);
            Assert.Equal("sender wears leg armor", PressVat.LastWorkReject);
            Assert.Equal(12f, press.Work, 3);
        }
    }
}
