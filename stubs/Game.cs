// Stand-in for the survival game's own classes (global namespace): the parts of its world, items,
// containers, network objects, building wear and minimap that the plugin uses, each doing that part
// of the game's work in a single local world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class Console
{
    public static Console instance = new Console();

    public void Print(string text) => System.Console.WriteLine(text);
}

public class ItemDrop : MonoBehaviour
{
    private static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>
    /// The game calls this when the local player drops the item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDrop()
    {
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

public class Inventory
{
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveAll() => m_inventory.Clear();

    /// <summary>
    /// Tops up stacks of the same name, then fills empty slots. What does not fit stays in the
    /// item's m_stack, and the answer is true only when the whole stack was stored.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData slot in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = Math.Min(maxStack - slot.m_stack, item.m_stack);
            if (moved > 0)
            {
                slot.m_stack += moved;
                item.m_stack -= moved;
            }
        }
        while (item.m_stack > 0 && m_inventory.Count < m_width * m_height)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(maxStack, item.m_stack);
            item.m_stack -= slot.m_stack;
            m_inventory.Add(slot);
        }
        return item.m_stack == 0;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;

    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory(m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set(ZDOVars.s_items, string.Join(";", m_inventory.GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_stack)));
        }
    }
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(int hash, object value) => m_values[hash] = value;
    public bool GetBool(int hash, bool defaultValue) => m_values.TryGetValue(hash, out object value) ? (bool)value : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object value) ? (string)value : defaultValue;
}

public static class ZDOVars
{
    /// <summary>
    /// string.GetHashCode can differ from one run to the next on .NET, so these keys are not fixed
    /// here; the game derives them with its own stable hash.
    /// </summary>
    public static readonly int s_stack = "stack".GetHashCode();
    public static readonly int s_enabled = "enabled".GetHashCode();
    public static readonly int s_items = "items".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;

    /// <summary>
    /// This single local world is the only peer, so it owns every object.
    /// </summary>
    public bool IsOwner() => true;

    public void ClaimOwnership()
    {
    }
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    /// <summary>
    /// The networked destroy: the object and its network state leave the world.
    /// </summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    /// <summary>
    /// This world's terrain is flat ground at y = 0.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_canBeRemoved = true;
    public Sprite m_icon;
}

public class WearNTear : MonoBehaviour
{
    private const float c_minSupport = 1f;

    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public bool m_burnable = true;
    public bool m_ashDamageImmune;
    public float m_health = 100f;

    private void Update() => UpdateWear();

    /// <summary>
    /// A piece without enough support falls.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear()
    {
        // This check does not look at m_noSupportWear, so any woken, enabled WearNTear on an
        // active object falls in its first Update; in the game, a piece with that flag off does
        // not fall for lack of support.
        if (!HaveSupport())
        {
            Destroy();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveSupport() => GetSupport() >= c_minSupport;

    /// <summary>
    /// This world has no buildings, so nothing holds a piece up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSupport() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        m_health -= damage;
        if (m_health <= 0f)
        {
            Destroy();
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public List<SpriteData> m_icons = Enum.GetValues<PinType>().Select(t => new SpriteData { m_name = t }).ToList();
    public readonly List<PinData> m_pins = new List<PinData>();

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_doubleSize;
    }

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID)
    {
        // save, isChecked and ownerID are ignored in this stub; the game stores them on the pin.
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
