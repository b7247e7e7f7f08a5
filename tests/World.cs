/*
 * Shared harness for the window tests: boots the host once, then offers shortcuts for the player
 * inventory, the pouch panel, drags, pointer events and button clicks. Reset returns the single
 * shared game to a known state between tests. Console capture records what boot and actions print,
 * and notice lines can be counted from that output.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SmugglersPouch;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// Harmony patches are global: one boot per test process, and no parallel test collections.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    /// <summary>
    /// A fresh temporary directory per process keeps config files from earlier runs out of the
    /// tests.
    /// </summary>
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "pouch-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string BootLog;
    /// <summary>
    /// The static constructor boots the host once, the first time World is used, and keeps
    /// everything boot printed.
    /// </summary>
    static World() { BootLog = Said(() => Host.Boot(ConfigDir)); }
    public static Inventory Bag => Host.Player.GetInventory();
    /// <summary>
    /// The panel is looked up by name beside the player panel; the lookup gives null while the
    /// window is closed.
    /// </summary>
    public static RectTransform Panel => (RectTransform)Host.Gui.m_player.parent.Find("Smuggler's Pouch");

    // A fresh start for each test: window closed, inventories empty, no drag, no recent notice.
    public static void Reset()
    {
        // Hiding and running a frame closes any open window before the inventories are cleared.
        Host.Gui.Hide(); Engine.RunFrame();
        // Health is restored because one test kills the player to close the window.
        Bag.GetAllItems().Clear(); Host.Chest.GetAllItems().Clear(); Host.Player.m_health = 100;
        // Passing nulls to SetupDragItem clears any drag left over from an earlier test.
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(Host.Gui, new object[] { null, null, 0 });
        // Zeroing the notice timer lets the next limit notice show at once.
        AccessTools.Field(typeof(PouchLimitNotice), "nextNotice").SetValue(null, 0f);
        Plugin.Instance.Capacity.Value = 5; Plugin.Instance.PanelX.Value = Plugin.Instance.PanelY.Value = 0;
        Host.Gui.Show(); Engine.RunFrame(); Engine.RunFrame();
    }
    public static ItemDrop.ItemData Pouch(Inventory inventory = null) => (inventory ?? Bag).AddItem(Plugin.PrefabName, 1);
    public static ItemDrop.ItemData Open() { var pouch = Pouch(); Host.Player.UseItem(Bag, pouch, true); return pouch; }
    /// <summary>
    /// Selecting an item at its own grid position starts a drag of it; Split mode starts a split
    /// drag instead.
    /// </summary>
    public static void Drag(ItemDrop.ItemData item, InventoryGrid.Modifier mod = InventoryGrid.Modifier.Select, InventoryGrid grid = null) =>
        Host.Gui.OnSelectedItem(grid ?? Host.Gui.m_playerGrid, item, item.m_gridPos, mod);
    /// <summary>
    /// The over object becomes the raycast target, which is what OnEndDrag checks as the drop
    /// point.
    /// </summary>
    public static PointerEventData Pointer(PointerEventData.InputButton button = PointerEventData.InputButton.Left, float x = 0, float y = 0, GameObject over = null) =>
        new() { button = button, position = new Vector2(x, y), pointerCurrentRaycast = new RaycastResult { gameObject = over } };
    public static void Click(string button) => Panel.Find(button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
    public static string Said(Action act)
    {
        var old = Console.Out; var output = new StringWriter(); Console.SetOut(output);
        // Console.Out is restored in finally, so a throwing action does not leave output
        // redirected.
        try { act(); } finally { Console.SetOut(old); }
        return output.ToString();
    }
    /// <summary>
    /// Counts the captured lines that contain the limit notice text.
    /// </summary>
    public static int Notices(string said) => said.Split('\n').Count(l => l.Contains(PouchLimitNotice.Text));
}
