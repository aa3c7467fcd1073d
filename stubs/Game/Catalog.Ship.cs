// The vanilla ship the Tailwind sail is tested on: a small longship with its body, onboard
// trigger, mast, sail (a cloth with its renderer, the cloth's frame at the yard), the unfurled
// sail's lower edge and the helm with its attach point.
using UnityEngine;

public static partial class Catalog
{
    private static void VanillaShip()
    {
        GameObject karve = Prefab("Karve", "ship/mast", "ship/mast/unfurled", "ship/controls/attach");
        karve.AddComponent<Rigidbody>().mass = 300f;
        var ship = karve.AddComponent<Ship>();
        ship.m_onboardTrigger = Child(karve, "OnboardTrigger").AddComponent<BoxCollider>();
        ship.m_onboardTrigger.isTrigger = true;
        ship.m_onboardTrigger.center = new Vector3(0f, 1.5f, 0f);
        ship.m_onboardTrigger.size = new Vector3(3f, 3f, 10f);
        ship.m_mastObject = Child(karve, "ship/mast");
        ship.m_mastObject.transform.localPosition = new Vector3(0f, 0.5f, 0.5f);
        ship.m_sailUnfurledPosition = Child(karve, "ship/mast/unfurled").transform;
        ship.m_sailUnfurledPosition.localPosition = new Vector3(0f, 2.5f, 0f);
        GameObject sail = Visual(karve, "ship/mast/sail", new Vector3(4f, 4f, 0.1f), "sail_mat");
        sail.transform.localPosition = new Vector3(0f, 6.5f, 0f);
        ship.m_sailCloth = sail.AddComponent<MagicaCloth2.MagicaCloth>();
        ship.m_sailCloth.SerializeData.sourceRenderers.Add(sail.GetComponent<MeshRenderer>());
        ship.m_shipControlls = Child(karve, "ship/controls").AddComponent<ShipControlls>();
        ship.m_shipControlls.m_ship = ship;
        ship.m_shipControlls.transform.localPosition = new Vector3(0f, 0.5f, -4f);
        ship.m_shipControlls.m_attachPoint = Child(karve, "ship/controls/attach").transform;
        ship.m_shipControlls.m_attachPoint.localPosition = new Vector3(0f, 0.5f, 0f);
    }
}
