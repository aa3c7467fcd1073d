// The vanilla prefabs the wine barrels and wine items are built from: the fermenter (the barrels'
// donor), the barrel and bathtub (the aging barrel's mesh and wood), the tankard (the bottle's
// glass and cork, the vessel's mug), the minor healing mead (the items' donor), a ward, and the
// barrels' building materials. Each is made only if no other group made it already.
using UnityEngine;

public static partial class Catalog
{
    private static bool Have(string name) => _scene.GetPrefab(name) != null;

    private static void VanillaWine()
    {
        foreach (string material in new[] { "FineWood", "BronzeNails", "IronNails", "RoundLog" })
            if (!Have(material)) Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material);

        if (!Have("fermenter"))
        {
            GameObject fermenter = Prefab("fermenter", "add_button", "tap_button", "roofcheckpoint", "output");
            var piece = fermenter.AddComponent<Piece>();
            piece.m_name = "$piece_fermenter";
            piece.m_comfort = 1;
            var wear = fermenter.AddComponent<WearNTear>();
            fermenter.AddComponent<Fermenter>();
            GameObject model = Visual(fermenter, "fermenter/model", new Vector3(1.2f, 1.4f, 1.2f), "fermenter_mat");
            wear.m_new = model;
            wear.m_worn = Visual(fermenter, "fermenter/worn", new Vector3(1.2f, 1.4f, 1.2f), "fermenter_mat");
            wear.m_broken = Visual(fermenter, "fermenter/broken", new Vector3(1.2f, 0.8f, 1.2f), "fermenter_mat");
            wear.m_fragmentRoots = new[] { model };
            fermenter.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { model.GetComponent<MeshRenderer>() }) });
            Child(fermenter, "fermenter/bubbles").AddComponent<ParticleSystem>();
        }

        if (!Have("barrell"))
        {
            GameObject barrel = Prefab("barrell");
            barrel.AddComponent<Piece>().m_name = "$piece_barrel";
            Visual(barrel, "model", new Vector3(0.8f, 1.1f, 0.8f), "barrel_mat");
        }

        if (!Have("piece_bathtub"))
        {
            GameObject tub = Prefab("piece_bathtub");
            tub.AddComponent<Piece>().m_name = "$piece_bathtub";
            Visual(tub, "hottub", new Vector3(2.4f, 0.9f, 2.4f), "HotTub_mat");
        }

        if (!Have("Tankard"))
        {
            ItemDrop tankard = Item("Tankard", "$item_tankard", ItemDrop.ItemData.ItemType.Misc, 1);
            GameObject mug = Visual(tankard.gameObject, "mug", new Vector3(0.16f, 0.2f, 0.16f), "mug_mat");
            mug.GetComponent<MeshFilter>().sharedMesh.name = "mug";
            mug.GetComponent<MeshRenderer>().sharedMaterials = new[] { Mat("mug_mat"), Mat("mead_mat") };
        }

        if (!Have("MeadBaseHealthMinor"))
        {
            ItemDrop mead = Item("MeadBaseHealthMinor", "$item_mead_hp_minor", ItemDrop.ItemData.ItemType.Consumable, 10);
            mead.m_itemData.m_shared.m_consumeStatusEffect = Se<SE_Stats>("Potion_health_minor", "$item_mead_hp_minor", 10f);
            mead.m_itemData.m_shared.m_food = 1f;
            Visual(mead.gameObject, "stew", new Vector3(0.3f, 0.3f, 0.3f), "mead_mat");
        }

        if (!Have("guard_stone"))
        {
            GameObject ward = Prefab("guard_stone");
            ward.AddComponent<Piece>().m_name = "$piece_guardstone";
            ward.AddComponent<PrivateArea>();
        }
    }
}
