// The game's vanilla prefabs the grape press looks up by name, built in code: the barrel-ring
// material, the wooden chest (its container and background), the mead splash and the wood
// hammering sound, and the items its fruits, additives and the barefoot rule name (the fermenter,
// the tub, the tankard and the mead base it shares with the barrels are in Catalog.Wine.cs).
// Blank placeholders.
using UnityEngine;
using UnityEngine.Audio;

public static partial class Catalog
{
    private static void VanillaPress()
    {
        Visual(Prefab("BarrelRings"), "rings", new Vector3(1f, 0.1f, 1f), "barrelplayer_mat");
        var container = Prefab("piece_chest_wood").AddComponent<Container>();
        container.m_name = "$piece_chestwood";
        container.m_width = 4;
        container.m_height = 2;
        container.m_checkGuardStone = true;
        container.m_bkg = Sprite.Create(new Texture2D(64, 64) { name = "chest_bkg" }, new Rect(0, 0, 64, 64), Vector2.zero);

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

        foreach (string material in new[] { "Dandelion", "Thistle" })
            Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material);
        foreach (string food in new[] { "Blueberries", "Cloudberry", "Honey" })
            Visual(Item(food, "$item_" + food.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Consumable).gameObject, "model", new Vector3(0.1f, 0.1f, 0.1f), food + "_mat");
        Item("ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 1);
    }
}
