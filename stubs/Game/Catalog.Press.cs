// The game's vanilla prefabs the grape press looks up by name, built in code: the fermenter it is
// cloned from (piece, wear visuals, LOD levels), the tub and barrel-ring materials, the chest's
// container background, the tankard's mug and mead material, the mead base the vessel is cloned
// from, the mead splash and the wood hammering sound, and the items its recipe, fruits, additives
// and the barefoot rule name. Blank placeholders, not the game's art.
using UnityEngine;
using UnityEngine.Audio;

public static partial class Catalog
{
    private static void VanillaPress()
    {
        GameObject fermenter = Prefab("fermenter");
        fermenter.AddComponent<Piece>().m_name = "$piece_fermenter";
        var wear = fermenter.AddComponent<WearNTear>();
        wear.m_new = Visual(fermenter, "new", new Vector3(1.5f, 1.2f, 1.5f), "fermenter_mat");
        wear.m_worn = Visual(fermenter, "worn", new Vector3(1.5f, 1.2f, 1.5f), "fermenter_mat");
        wear.m_broken = Visual(fermenter, "broken", new Vector3(1.5f, 0.8f, 1.5f), "fermenter_mat");
        wear.m_fragmentRoots = new[] { wear.m_new };
        fermenter.AddComponent<Fermenter>();
        fermenter.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { wear.m_new.GetComponent<MeshRenderer>() }) });

        Visual(Prefab("piece_bathtub"), "model", new Vector3(2f, 0.8f, 1.2f), "HotTub_mat");
        Visual(Prefab("BarrelRings"), "rings", new Vector3(1f, 0.1f, 1f), "barrelplayer_mat");
        GameObject chest = Prefab("piece_chest_wood");
        var container = Child(chest, "container").AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_bkg = Sprite.Create(new Texture2D(64, 64) { name = "chest_bkg" }, new Rect(0, 0, 64, 64), Vector2.zero);

        ItemDrop tankard = Item("Tankard", "$item_tankard", ItemDrop.ItemData.ItemType.Misc, 1);
        Visual(tankard.gameObject, "mug", new Vector3(0.2f, 0.25f, 0.2f), "Tankard_mat").GetComponent<MeshRenderer>().sharedMaterials =
            new[] { Mat("Tankard_mat"), Mat("mead_mat") };
        ItemDrop meadBase = Item("MeadBaseHealthMinor", "$item_mead_hp_minor_base", ItemDrop.ItemData.ItemType.Consumable, 10);
        meadBase.m_itemData.m_shared.m_food = 1f;
        Visual(meadBase.gameObject, "stew", new Vector3(0.3f, 0.3f, 0.3f), "meadbase_mat");

        var splash = new GameObject("vfx_MeadSplash");
        splash.transform.SetParent(_root.transform, false);
        Child(splash, "splash").AddComponent<ParticleSystem>();
        _scene.AddPrefab(splash);
        Jotunn.Managers.PrefabManager.Cache.Add(splash);

        GameObject hammer = Prefab("sfx_build_hammer_wood");
        var sfx = hammer.AddComponent<ZSFX>();
        sfx.m_audioClips = new[] { AudioClip.Create("hammer_wood0", 4410, 1, 44100, false), AudioClip.Create("hammer_wood1", 4410, 1, 44100, false) };
        sfx.m_minPitch = 0.9f; sfx.m_maxPitch = 1.1f; sfx.m_minVol = 0.8f; sfx.m_maxVol = 1f;
        hammer.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };

        foreach (string material in new[] { "FineWood", "RoundLog", "BronzeNails", "Dandelion", "Thistle" })
            Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material);
        foreach (string food in new[] { "Raspberry", "Blueberries", "Cloudberry", "Honey" })
            Visual(Item(food, "$item_" + food.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Consumable).gameObject, "model", new Vector3(0.1f, 0.1f, 0.1f), food + "_mat");
        Item("ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 1);
    }
}
