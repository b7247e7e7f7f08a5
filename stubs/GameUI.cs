// Stand-in for the host game's inventory screen: InventoryGui, its grids and slot elements, and the
// slot handler components. It builds its own few objects; no scene is written. Not the game's code.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// In this stub these three handlers are empty components, there only so the slot prefab carries
/// them; in the game they hold the slot's click, drag and tooltip handling.
/// </summary>
public class UIInputHandler : MonoBehaviour { }
public class UIDragHandler : MonoBehaviour { }
public class UITooltip : MonoBehaviour { }

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_durability; public TMP_Text m_amount, m_quality;
    public GameObject m_selected; public Button m_button; public Vector2i m_pos;
    public void Initialize(int x, int y) { m_pos = new Vector2i(x, y); }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public RectTransform m_gridRoot; public GameObject m_elementPrefab;
    Inventory m_inventory; readonly List<InventoryElement> m_elements = new();
    public Inventory GetInventory() => m_inventory;
    // The host binds the grid to an inventory: one element per slot under m_gridRoot.
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory; foreach (var e in m_elements) Destroy(e.gameObject); m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++) { var e = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>(); e.Initialize(x, y); m_elements.Add(e); }
    }
    public InventoryElement GetElement(int x, int y) => m_elements.Find(e => e.m_pos.x == x && e.m_pos.y == y);
    Vector2i GetElementPos(InventoryElement element) => element.m_pos;
    // Drops the dragged amount at pos: onto an empty slot or a stack it joins it moves there; with the
    // whole stack onto another item the two swap, the target going back to the dragged item's place.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        var target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        bool joins = target != null && target.m_dropPrefab == item.m_dropPrefab && target.m_stack + amount <= target.m_shared.m_maxStackSize;
        if (target == null || joins || amount != item.m_stack)
        {
            int before = item.m_stack; m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y); return item.m_stack != before;
        }
        fromInventory.GetAllItems().Remove(item); m_inventory.GetAllItems().Remove(target);
        target.m_gridPos = item.m_gridPos; item.m_gridPos = pos;
        m_inventory.GetAllItems().Add(item); fromInventory.GetAllItems().Add(target); return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player; public TMP_Text m_playerName; public InventoryGrid m_playerGrid, m_containerGrid;
    ItemDrop.ItemData m_dragItem; Inventory m_dragInventory; int m_dragAmount; Recipe m_craftRecipe; bool m_visible;
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    void Awake()
    {
        instance = this;
        var canvas = Rect("Canvas", transform, 1920, 1080); canvas.gameObject.AddComponent<Canvas>();
        m_player = Rect("Player", canvas, 600, 420); m_player.gameObject.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4), new UnityEngine.Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
        m_playerName = Rect("Name", m_player, 300, 30).gameObject.AddComponent<TextMeshProUGUI>(); m_playerName.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false); prefabs.transform.SetParent(transform, false);
        var element = Rect("Element", prefabs.transform, 64, 64).gameObject.AddComponent<InventoryElement>();
        foreach (var type in new[] { typeof(UIInputHandler), typeof(UIDragHandler), typeof(UITooltip) }) element.gameObject.AddComponent(type);
        T Part<T>(string name) where T : Component => Rect(name, element.transform, 64, 64).gameObject.AddComponent<T>();
        element.m_icon = Part<Image>("icon"); element.m_amount = Part<TextMeshProUGUI>("amount"); element.m_quality = Part<TextMeshProUGUI>("quality");
        element.m_equiped = Part<Image>("equiped"); element.m_queued = Part<Image>("queued"); element.m_noteleport = Part<Image>("noteleport");
        element.m_food = Part<Image>("food"); element.m_durability = Part<Image>("durability"); element.m_selected = Part<Image>("selected").gameObject;
        element.m_button = Part<Button>("button"); element.m_button.targetGraphic = element.m_button.gameObject.AddComponent<Image>(); Rect("binding", element.transform, 20, 20);
        InventoryGrid Grid(string name, Transform parent)
        {
            var grid = Rect(name, parent, 560, 300).gameObject.AddComponent<InventoryGrid>();
            grid.m_gridRoot = Rect("Root", grid.transform, 560, 300); grid.m_elementPrefab = element.gameObject; return grid;
        }
        m_playerGrid = Grid("PlayerGrid", m_player); m_containerGrid = Grid("ContainerGrid", canvas);
    }
    static RectTransform Rect(string name, Transform parent, float w, float h)
    {
        var r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform; r.SetParent(parent, false); r.sizeDelta = new Vector2(w, h); return r;
    }

    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
    // A click on a slot: with nothing held it picks up the stack (a split takes half); with a held
    // stack it drops it there and lets go.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null) { grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos); SetupDragItem(null, null, 0); }
        else if (item != null) SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Math.Max(1, item.m_stack / 2) : item.m_stack);
    }
    // Crafts the selected recipe for the local player.
    public void OnCraftPressed()
    {
        var player = Player.m_localPlayer; if (!player || !m_craftRecipe) return;
        var inventory = player.GetInventory();
        if (!inventory.CanAddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount)) { player.Message(MessageHud.MessageType.Center, "$inventory_full"); return; }
        foreach (var r in m_craftRecipe.m_resources) if (inventory.CountItems(r.m_resItem.gameObject) < r.m_amount) return;
        foreach (var r in m_craftRecipe.m_resources)
            for (int left = r.m_amount; left > 0;)
            {
                var stack = inventory.GetAllItems().Find(i => i.m_dropPrefab == r.m_resItem.gameObject); int n = Math.Min(left, stack.m_stack);
                inventory.RemoveItem(stack, n); left -= n;
            }
        inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount);
    }
}
