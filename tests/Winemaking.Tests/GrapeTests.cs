/*
 * Checks the grape content through the booted world. Each variety registers a config-driven grape
 * food and a cutting. Eating a grape applies its food, and config changes reach both existing
 * items and prefabs, including values synced from the server. Grapes are listed in the Feaster's
 * build table. Greydwarf shamans drop dark cuttings at a configured chance, measured over many
 * kills.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Winemaking.Core;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Winemaking.Tests
{
    public class GrapeTests
    {
        public GrapeTests() => World.Boot();

        /// <summary>
        /// The ItemDrop of a registered item prefab, for reading its shared data.
        /// </summary>
        private static ItemDrop Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();

        [Fact]
        public void EachVarietyHasAGrapeFoodAndACuttingWithLocalizedNames()
        {
            foreach (GrapeVariety v in GrapeVariety.All)
            {
                ItemDrop.ItemData.SharedData grape = Item(v.GrapePrefab).m_itemData.m_shared;
                Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, grape.m_itemType);
                Assert.Equal(50, grape.m_maxStackSize);
                Assert.Equal(0.1f, grape.m_weight);
                Assert.Null(grape.m_consumeStatusEffect);
                // Health comes straight from config, and the duration is given in minutes, so 60
                // is the factor to seconds.
                Assert.Equal(Config.Entry<float>("Grape." + v.Id, "FoodHealth").Value, grape.m_food);
                Assert.Equal(Config.Entry<float>("Grape." + v.Id, "FoodDurationMinutes").Value * 60f, grape.m_foodBurnTime);
                Assert.DoesNotContain("[", Localization.instance.Localize(grape.m_name + " " + grape.m_description));

                ItemDrop.ItemData.SharedData cutting = Item(v.CuttingPrefab).m_itemData.m_shared;
                Assert.Equal(50, cutting.m_maxStackSize);
                Assert.Equal(0.2f, cutting.m_weight);
                Assert.NotEmpty(cutting.m_icons);
                Assert.DoesNotContain("[", Localization.instance.Localize(cutting.m_name + " " + cutting.m_description));
            }
            // The dark grape's berries wear the dark variety's material, not the vanilla one.
            var berries = Item(GrapeVariety.Dark.GrapePrefab).GetComponentsInChildren<UnityEngine.MeshRenderer>(true);
            // At least one renderer must use the dark berry material.
            Assert.Contains(berries, r => r.sharedMaterial.name == "winemaking_berry_dark");
        }

        [Fact]
        public void EatingAGrapeGivesItsFoodAndAChangedValueReachesExistingGrapes()
        {
            Player player = World.Player;
            Inventory inventory = player.GetInventory();
            try
            {
                // Two grapes are added and one is eaten, leaving one behind.
                ItemDrop.ItemData grape = inventory.AddItem(GrapeVariety.Sun.GrapePrefab, 2, 1, 0, 0, "");
                Assert.True(player.ConsumeItem(inventory, grape));
                // The food entry is found by the grape's prefab name.
                Player.Food food = player.GetFoods().Single(f => f.m_name == GrapeVariety.Sun.GrapePrefab);
                // Under the default config, sun grapes give 11 health and 43 stamina.
                Assert.Equal(11f, food.m_health);
                Assert.Equal(43f, food.m_stamina);
                Assert.Equal(1, inventory.CountItems(GrapeVariety.Sun.GrapeToken));

                using (Config.Set("Grape.sun", "FoodStamina", 50f))
                {
                    // The changed stamina reaches the grape already in the inventory.
                    Assert.Equal(50f, inventory.GetItem(GrapeVariety.Sun.GrapeToken).m_shared.m_foodStamina);
                    // The server's value arrives by a config sync.
                    SynchronizationManager.Instance.ReceiveFromServer(WinemakingPlugin.PluginGuid, Config.File,
                        new Dictionary<ConfigDefinition, string> { [new ConfigDefinition("Grape.sun", "FoodHealth")] = "20" });
                    Assert.Equal(20f, Item(GrapeVariety.Sun.GrapePrefab).m_itemData.m_shared.m_food);
                }
            }
            finally
            {
                // The synced FoodHealth was set outside Config.Set's scope, so it is put back to
                // the 11 asserted above.
                Config.Entry<float>("Grape.sun", "FoodHealth").Value = 11f;
                player.GetFoods().Clear();
                inventory.RemoveAll();
            }
        }

        [Fact]
        public void GrapesArePlacedWithTheFeaster()
        {
            PieceTable feaster = Item("Feaster").m_itemData.m_shared.m_buildPieces;
            foreach (GrapeVariety v in GrapeVariety.All)
                Assert.Contains(ObjectDB.instance.GetItemPrefab(v.GrapePrefab), feaster.m_pieces);

            World.Player.transform.position = new Vector3(0f, 32f, 0f);
            // Built with the Feaster two units ahead of the player, then destroyed.
            GameObject placed = World.Build(GrapeVariety.Light.GrapePrefab, new Vector3(0f, 32f, 2f), "Feaster");
            ZNetScene.instance.Destroy(placed);
        }

        [Fact]
        public void AKilledShamanDropsADarkCuttingAtTheConfiguredChance()
        {
            // With 200 kills, the count must fall in 12 to 52 by default, and in 70 to 130 at a
            // chance of 0.5, where about 100 are expected.
            Assert.InRange(Cuttings(200), 12, 52);
            using (Config.Set("Drops", "GreydwarfShamanDarkCuttingChance", 0.5f)) Assert.InRange(Cuttings(200), 70, 130);
        }

        /// <summary>Shamans killed by the player's hits where they stand: the dark cuttings they drop.</summary>
        private static int Cuttings(int shamans)
        {
            var at = new Vector3(0f, 32f, -40f);
            for (int i = 0; i < shamans; i++)
            {
                // Every shaman spawns at the same spot, 40 units from the player's origin.
                Character shaman = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf_Shaman"), at, Quaternion.identity).GetComponent<Character>();
                var hit = new HitData();
                // 1000 blunt damage kills outright, which the null check confirms.
                hit.m_damage.m_blunt = 1000f;
                hit.SetAttacker(World.Player);
                shaman.Damage(hit);
                Assert.True(shaman == null);
            }
            // All drops within 3 units are destroyed, and only the dark cuttings among them are
            // counted.
            ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>().Where(d => Vector3.Distance(d.transform.position, at) < 3f).ToArray();
            foreach (ItemDrop d in drops) ZNetScene.instance.Destroy(d.gameObject);
            return drops.Count(d => Utils.GetPrefabName(d.gameObject) == GrapeVariety.Dark.CuttingPrefab);
        }
    }
}
