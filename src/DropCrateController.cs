/*
 * Turns a networked container object into a temporary Drop Crate. It resizes the container's
 * storage from config, hardens its WearNTear, replaces the visible renderers with a loaded crate
 * model and a matching box collider, and can add a point light. Each live controller stays in the
 * static s_activeCrates list from Awake until OnDestroy. Every frame, Update counts the stacked
 * items and destroys the crate once it has held items and become empty again. About every two
 * seconds it refreshes the container name and minimap pin through UpdatePinAndName.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace DropCrate
{
    public class DropCrateController : MonoBehaviour
    {
        /// <summary>
        /// Other code can iterate the live crates without a scene search; a controller is removed
        /// from the list as soon as its OnDestroy runs.
        /// </summary>
        public static readonly List<DropCrateController> s_activeCrates = new List<DropCrateController>();

        /// <summary>
        /// These references to Inventory's private m_width and m_height are resolved once, so
        /// PresizeContainer can resize an inventory that already exists.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, int> s_invWidth = AccessTools.FieldRefAccess<Inventory, int>("m_width");
        private static readonly AccessTools.FieldRef<Inventory, int> s_invHeight = AccessTools.FieldRefAccess<Inventory, int>("m_height");

        public Container Container => m_container;
        public ZNetView NetView => m_nview;

        private Container m_container;
        private ZNetView m_nview;

        private Minimap.PinData m_pin;
        private float m_lastPinUpdate;
        /// <summary>
        /// m_emptied stops Update once destruction has been requested, so DestroyCrate runs only
        /// once from there. m_hasHadItems keeps a new, still-empty crate from destroying itself
        /// before anything is put into it.
        /// </summary>
        private bool m_emptied;
        private bool m_hasHadItems;

        /// <summary>
        /// Sets the crate name and configured size on the container. It turns off the container's
        /// guard-stone check and its own empty-destroy, because Update handles emptying. It also
        /// copies the size into the inventory when one exists. It is called from the
        /// Container.Awake prefix and again from this Awake, so the size is applied whichever runs
        /// first; a null container is ignored.
        /// </summary>
        public static void PresizeContainer(Container c)
        {
            if (c == null) return;
            c.m_name = "Drop Crate";
            c.m_width = DropCrateConfig.CrateWidth.Value;
            c.m_height = DropCrateConfig.CrateHeight.Value;
            c.m_checkGuardStone = false;
            c.m_autoDestroyEmpty = false;

            Inventory inv = c.GetInventory();
            if (inv != null)
            {
                s_invWidth(inv) = c.m_width;
                s_invHeight(inv) = c.m_height;
            }
        }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_container = GetComponent<Container>();

            if (m_container != null)
            {
                PresizeContainer(m_container);
            }

            // Turns off support wear, roof wear, burning and ash damage, and sets a very large
            // health value; the WearNTear patches also skip wear, damage and destroy for crates.
            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_noSupportWear = false;
                wnt.m_noRoofWear = false;
                wnt.m_burnable = false;
                wnt.m_ashDamageImmune = true;
                wnt.m_health = 100000f;
            }

            // Hides every renderer, inactive children included, so only the crate model added
            // below is visible.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }

            GameObject visual = DropCrateGlb.LoadGlb("recovery_crate.glb", null);
            if (visual != null)
            {
                visual.name = "DropCrate_Visual";
                visual.transform.SetParent(transform, false);
                float scale = Mathf.Max(0.5f, DropCrateConfig.CrateScale.Value);
                visual.transform.localScale = Vector3.one * scale;
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;

                // The collider follows the scale. At 1.0 it is 1 × 0.8 × 0.8 and centred 0.4 up,
                // so its bottom sits at the object's origin; at 2.0 it is 2 × 1.6 × 1.6 and
                // centred 0.8 up.
                BoxCollider col = GetComponent<BoxCollider>() ?? gameObject.AddComponent<BoxCollider>();
                col.enabled = true;
                col.center = new Vector3(0f, 0.4f * scale, 0f);
                col.size = new Vector3(1.0f * scale, 0.8f * scale, 0.8f * scale);
            }

            // The light is added only if the setting is on when the crate wakes; changing the
            // setting later does not add or remove it.
            if (DropCrateConfig.EnableBeaconLight.Value)
            {
                GameObject beaconObj = new GameObject("CrateBeaconLight");
                beaconObj.transform.SetParent(transform, false);
                beaconObj.transform.localPosition = new Vector3(0, 1.25f, 0);
                Light lt = beaconObj.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.color = new Color(1.0f, 0.78f, 0.25f);
                lt.range = 8f;
                lt.intensity = 1.6f;
            }

            s_activeCrates.Add(this);
        }

        private void Start()
        {
            // Sets the name and pin immediately instead of waiting for Update's two-second timer.
            UpdatePinAndName();
        }

        private void Update()
        {
            if (m_emptied) return;

            int itemCount = GetTotalItemCount();
            if (itemCount > 0)
            {
                m_hasHadItems = true;
            }
            else if (m_hasHadItems && DropCrateConfig.AutoDestroyWhenEmpty.Value && m_container != null)
            {
                // This is set before DestroyCrate, so any later frame returns at once while the
                // networked destroy completes.
                m_emptied = true;
                DestroyCrate();
                return;
            }

            // Refreshes are limited to about one every two seconds, because each refresh recounts
            // the whole inventory.
            if (Time.time - m_lastPinUpdate > 2f)
            {
                m_lastPinUpdate = Time.time;
                UpdatePinAndName();
            }
        }

        /// <summary>
        /// Counts items rather than slots. For example, stacks of 50 wood and 20 stone plus one
        /// sword give 71. Null entries and empty stacks are skipped, and a missing container or
        /// inventory gives 0.
        /// </summary>
        public int GetTotalItemCount()
        {
            if (m_container == null) return 0;
            Inventory inv = m_container.GetInventory();
            if (inv == null) return 0;

            int count = 0;
            foreach (var item in inv.GetAllItems())
            {
                if (item != null && item.m_stack > 0)
                {
                    count += item.m_stack;
                }
            }
            return count;
        }

        /// <summary>
        /// The container name carries the count so its hover text shows it. The pin is created
        /// once, then renamed and moved in place, and it is removed while pins are disabled or no
        /// minimap exists.
        /// </summary>
        public void UpdatePinAndName()
        {
            if (m_container == null) return;

            int itemCount = GetTotalItemCount();

            if (itemCount > 0)
            {
                m_container.m_name = $"Drop Crate ({itemCount} items)";
            }
            else
            {
                m_container.m_name = "Drop Crate";
            }

            if (!DropCrateConfig.ShowMapPin.Value || Minimap.instance == null)
            {
                RemovePin();
                return;
            }

            string pinText = (DropCrateConfig.ShowItemCountInPin.Value && itemCount > 0)
                ? $"Drop Crate ({itemCount} items)"
                : "Drop Crate";

            if (m_pin == null)
            {
                m_pin = Minimap.instance.AddPin(transform.position, DropCratePlugin.DropCratePinType, pinText, false, false, 0L);
                if (m_pin != null)
                {
                    m_pin.m_doubleSize = false;
                }
            }
            else
            {
                m_pin.m_name = pinText;
                m_pin.m_pos = transform.position;
            }
        }

        private void RemovePin()
        {
            if (m_pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(m_pin);
                m_pin = null;
            }
        }

        /// <summary>
        /// Removes the pin first. When the net view is valid, it destroys the crate through
        /// ZNetScene, claiming ownership first if another peer holds it; otherwise it falls back to
        /// a plain Unity destroy.
        /// </summary>
        public void DestroyCrate()
        {
            RemovePin();
            if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
            {
                if (!m_nview.IsOwner())
                {
                    m_nview.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Runs on every destroy path, including ones not started by DestroyCrate. RemovePin clears
        /// m_pin, so calling it a second time does nothing.
        /// </summary>
        private void OnDestroy()
        {
            s_activeCrates.Remove(this);
            RemovePin();
        }
    }
}
