// Stand-in for the host game's own classes (global namespace): items, inventories, the object
// database, the network scene, players, item stands and the save package. Written from the
// plug-in's calls and the comments beside them; not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: a hash that stays the same across runs.
    public static int GetStableHashCode(this string text) { unchecked { int hash = (int)2166136261; foreach (char c in text) hash = (hash ^ c) * 16777619; return hash; } }
}

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public static class Version { public enum Item { Previous = 108, Current = 109 } }

/// <summary>
/// Text comes back unchanged here. The game replaces its $-prefixed tokens with translated strings.
/// </summary>
public class Localization { public static Localization instance = new(); public string Localize(string text) => text; }

public class MessageHud : MonoBehaviour { public enum MessageType { TopLeft = 1, Center = 2 } }

public class ZPackage
{
    readonly MemoryStream stream = new(); readonly BinaryWriter writer; readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data); stream.Position = 0; }
    public void Write(int value) => writer.Write(value);
    public void Write(ushort value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public ushort ReadUShort() => reader.ReadUInt16();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    // The game's drop into the world: an active copy of the item's prefab carrying the item.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        var drop = Instantiate(item.m_dropPrefab).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount; drop.transform.position = position; return drop;
    }
    static string ZdoKey(int index) => index < 0 ? "item" : "item" + index;
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1) { var pkg = new ZPackage(); item.Save(pkg); zdo.Set(ZdoKey(index), pkg.GetArray()); }
    public static void LoadFromZDO(ItemData item, ZDO zdo, int index) { if (zdo.Get(ZdoKey(index)) is byte[] data) ItemData.Load(new ZPackage(data), item, Version.Item.Current); }

    public class ItemData
    {
        public int m_stack = 1; public GameObject m_dropPrefab; public SharedData m_shared = new(); public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos; public bool m_cheated, m_equipped;
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new(m_customData); return copy; }
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public float GetWeight(int quality = -1) => m_shared.m_weight * m_stack;
        internal void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name.GetStableHashCode() : 0); pkg.Write(m_stack); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped); pkg.Write(m_cheated); pkg.Write(m_customData.Count);
            foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
        // Reads back what Save wrote and returns the item prefab's name hash.
        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            int hash = pkg.ReadInt(); item.m_stack = pkg.ReadInt(); item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool(); item.m_cheated = pkg.ReadBool(); item.m_customData = new();
            for (int n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            return hash;
        }
        public class SharedData
        {
            public string m_name = "", m_description = ""; public int m_maxStackSize = 1, m_maxQuality = 1, m_value; public float m_weight = 1;
            public bool m_teleportable = true; public Sprite[] m_icons = { };
        }
    }
}

public class Inventory
{
    readonly string m_name; readonly Sprite m_bkg; readonly int m_width, m_height; readonly List<ItemDrop.ItemData> m_inventory = new();
    public float m_totalWeight;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(GameObject prefab) => m_inventory.Where(i => i.m_dropPrefab == prefab).Sum(i => i.m_stack);
    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    /// <summary>
    /// Only a free slot counts here, and the stack argument is ignored. The game also counts room
    /// left on matching stacks.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FindEmptySlot().x >= 0;
    public bool CanAddItem(GameObject prefab, int stack) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);
    /// <summary>
    /// Always takes a new empty slot here. The game first tops up matching stacks that have room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var slot = FindEmptySlot(); if (slot.x < 0) return false;
        item.m_gridPos = slot; m_inventory.Add(item); Changed(false, false); return true;
    }
    // Adds a new item built from the named prefab in the object database.
    public ItemDrop.ItemData AddItem(string name, int amount)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name.GetStableHashCode()); if (!prefab) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_stack = amount; item.m_dropPrefab = prefab;
        return AddItem(item) ? item : null;
    }
    // Places amount of the item at (x, y): a new stack on an empty slot, or onto a stack of the same item with room.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool silent)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at == null) { var added = item.Clone(); added.m_stack = amount; added.m_gridPos = new Vector2i(x, y); m_inventory.Add(added); }
        else if (at != item && at.m_dropPrefab == item.m_dropPrefab && at.m_stack + amount <= at.m_shared.m_maxStackSize) at.m_stack += amount;
        else return false;
        Changed(false, false); return true;
    }
    public void RemoveItem(ItemDrop.ItemData item, int amount) { item.m_stack -= amount; if (item.m_stack <= 0) m_inventory.Remove(item); Changed(false, false); }
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        var slot = FindEmptySlot(); if (slot.x >= 0) MoveItemToThis(fromInventory, item, item.m_stack, slot.x, slot.y);
    }
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack); if (AddItem(item, amount, x, y, false)) fromInventory.RemoveItem(item, amount);
    }
    // Take all: every item that finds a free slot moves over.
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList())
        {
            var slot = FindEmptySlot(); if (slot.x < 0) return;
            if (AddItem(item, item.m_stack, slot.x, slot.y, false)) fromInventory.RemoveItem(item, item.m_stack);
        }
    }
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
    void Changed(bool sort, bool notify) => m_totalWeight = m_inventory.Sum(i => i.GetWeight());
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current); pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory) item.Save(pkg);
    }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
    // Takes a ground item into the inventory and removes it from the world.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go); return true;
    }
    // The game's use of an item: equips it, or unequips it.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { if ((inventory ?? m_inventory).ContainsItem(item)) item.m_equipped = !item.m_equipped; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer; public float m_health = 100;
    void Awake() { m_localPlayer = this; }
    public bool IsDead() => m_health <= 0;
    /// <summary>
    /// Writes to the console. The game shows the message on its HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) => Console.WriteLine($"[{type}] {Localization.instance.Localize(msg)}");
}

public class Piece : MonoBehaviour { public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; } }
public class CraftingStation : MonoBehaviour { }
public class Recipe : ScriptableObject
{
    public ItemDrop m_item; public int m_amount = 1, m_minStationLevel = 1; public bool m_enabled = true; public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = { };
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance; public List<GameObject> m_items = new(); public List<Recipe> m_recipes = new();
    readonly Dictionary<int, GameObject> m_itemByHash = new();
    void Awake() { instance = this; UpdateRegisters(); }
    // Entering a world: the start-up database's items and recipes become this one's.
    public void CopyOtherDB(ObjectDB other) { m_items = new(other.m_items); m_recipes = new(other.m_recipes); UpdateRegisters(); }
    void UpdateRegisters() { m_itemByHash.Clear(); foreach (var item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item; }
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var prefab) ? prefab : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance; public List<GameObject> m_prefabs = new();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    void Awake() { instance = this; foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
}

public class ZDO
{
    public uint DataRevision; readonly Dictionary<string, object> data = new();
    public void Set(string key, object value) { data[key] = value; DataRevision++; }
    public object Get(string key) => data.GetValueOrDefault(key);
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ItemStand : MonoBehaviour
{
    public ZNetView m_netViewOverride; public Transform m_attachChild; public List<ItemDrop> m_supportedItems = new();
    GameObject m_visualItem;
    ZDO Zdo => (m_netViewOverride ? m_netViewOverride : GetComponent<ZNetView>()).GetZDO();
    // The host's attach action: the item leaves the user's inventory, is saved on the stand and shown.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!CanAttach(item)) return false;
        ItemDrop.SaveToZDO(item, Zdo); user.GetInventory().RemoveItem(item, item.m_stack);
        SetVisualItem(item.m_dropPrefab.name.GetStableHashCode()); return true;
    }
    // The stand takes only the items it lists.
    bool CanAttach(ItemDrop.ItemData item) => m_supportedItems.Any(s => s && s.gameObject == item.m_dropPrefab);
    // Shows a copy of the item prefab's "attach" child at the attach point, turned as the attach point.
    void SetVisualItem(int itemHash)
    {
        if (m_visualItem) Destroy(m_visualItem);
        var prefab = ObjectDB.instance.GetItemPrefab(itemHash); var attach = prefab ? prefab.transform.Find("attach") : null; if (!attach) return;
        m_visualItem = Instantiate(attach.gameObject, m_attachChild, false);
        m_visualItem.transform.position = m_attachChild.position; m_visualItem.transform.rotation = m_attachChild.rotation;
    }
}
