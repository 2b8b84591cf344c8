// Stand-in for the game's items, inventories, containers, pieces and prefab registries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public float m_weight = 1;
        public PieceTable m_buildPieces;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1, m_quality = 1;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    void Awake() { if (ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)); }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    void Changed() => m_onChanged?.Invoke();

    /// <summary>Fills stacks of the same item first, then free slots; answers how many went in.</summary>
    int Add(ItemDrop.ItemData item, int amount)
    {
        int left = amount;
        foreach (var stack in m_inventory.Where(i => i.m_dropPrefab == item.m_dropPrefab && i.m_quality == item.m_quality))
        {
            int n = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (n > 0) { stack.m_stack += n; left -= n; }
        }
        for (int slot = 0; left > 0 && slot < m_width * m_height; slot++)
        {
            var position = new Vector2i(slot % m_width, slot / m_width);
            if (m_inventory.Any(i => i.m_gridPos.x == position.x && i.m_gridPos.y == position.y)) continue;
            var stack = item.Clone();
            stack.m_gridPos = position;
            stack.m_stack = Math.Min(left, stack.m_shared.m_maxStackSize);
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        return amount - left;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        bool all = Add(item, amount) == amount;
        Changed();
        return all ? m_inventory.LastOrDefault(i => i.m_dropPrefab == prefab) : null;
    }

    public bool HaveItem(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        int moved = Add(item, item.m_stack);
        if (moved > 0) fromInventory.RemoveItem(item, moved);
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList()) MoveItemToThis(fromInventory, item);
    }

    /// <summary>
    /// Only the prefab name, stack, quality and grid position are written, with no version number;
    /// the game's inventory data also carries a format version and fields such as durability, so
    /// these bytes don't match the game's layout.
    /// </summary>
    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            package.Write(item.m_dropPrefab.name);
            package.Write(item.m_stack); package.Write(item.m_quality);
            package.Write(item.m_gridPos.x); package.Write(item.m_gridPos.y);
        }
    }

    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(package.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = package.ReadInt(); item.m_quality = package.ReadInt();
            item.m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt());
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; UpdateRegisters(); }
    void OnDestroy() { if (instance == this) instance = null; }
    void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (var item in m_items) if (item) m_itemByName[item.name] = item;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = other.m_items.ToList(); UpdateRegisters(); }
    public GameObject GetItemPrefab(string name) => m_itemByName.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

/// <summary>The network prefabs: everything that can be placed or spawned.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_areaMarker;
}

/// <summary>The ground circle that shows a radius.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public void SetCreator(long uid) => GetComponent<ZNetView>().GetZDO().Set("creator", uid);
    public bool IsPlacedByPlayer() => GetComponent<ZNetView>().GetZDO().GetLong("creator") != 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (var requirement in m_resources.Where(r => r.m_recover && r.m_resItem))
        {
            var item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            ItemDrop.DropItem(item, requirement.m_amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public Action m_onDestroyed;

    /// <summary>The player's deconstruction: listeners hear of it, the resources drop and the piece goes.</summary>
    public void Remove()
    {
        // Everything runs at once on this object, unlike the game's WearNTear, which sends a
        // remove RPC to the owner and destroys the piece through ZNetScene so it goes from every
        // peer.
        m_onDestroyed?.Invoke();
        GetComponent<Piece>().DropResources();
        Destroy(gameObject);
    }
}

public class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public GameObject m_open, m_closed;
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_loading, m_inUse;
    uint m_lastRevision = uint.MaxValue;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview.IsValid()) CheckForChanges();
    }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>The inventory is kept in the ZDO, so other peers and later loads see it.</summary>
    void OnContainerChanged()
    {
        if (m_loading || !m_nview.IsValid()) return;
        var package = new ZPackage();
        m_inventory.Save(package);
        // The raw bytes are stored here, unlike the game's container, which writes the package as
        // a Base64 string under its items key.
        m_nview.GetZDO().Set("items", package.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reloads the inventory when the ZDO has changed since it was last saved or read.</summary>
    void CheckForChanges()
    {
        if (!m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastRevision) return;
        m_lastRevision = m_nview.GetZDO().DataRevision;
        byte[] items = m_nview.GetZDO().GetByteArray("items");
        if (items == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
}
