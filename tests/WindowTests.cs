/*
 * Drives the pouch window through the World helpers and the booted Host, covering opening,
 * packing, unpacking, closing, moving and cancelling. Every test begins with World.Reset, so all
 * tests share one booted game but start from closed, empty inventories.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using SmugglersPouch;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static UnityEngine.EventSystems.PointerEventData;

public class WindowTests
{
    [Fact]
    public void OpensBesideTheGridOnlyWithTheInventoryShowing()
    {
        // With the inventory hidden, using the pouch equips it like any item and opens no panel.
        // With the inventory shown, it opens the panel at the saved offset and stays unequipped.
        World.Reset(); var pouch = World.Pouch();
        Host.Gui.Hide(); Host.Player.UseItem(World.Bag, pouch, true);
        Assert.Null(World.Panel); Assert.True(pouch.m_equipped);
        pouch.m_equipped = false; Host.Gui.Show(); Host.Player.UseItem(World.Bag, pouch, true);
        Assert.False(pouch.m_equipped); Assert.Equal(new Vector2(0, 0), World.Panel.anchoredPosition);
        // The filter drops hint lines starting with "Drag" and blank labels, leaving only the
        // fixed captions.
        Assert.Equal(new[] { "SMUGGLER'S POUCH", "×", "Empty · capacity 5", "Empty pouch" },
            World.Panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => !t.StartsWith("Drag") && t != ""));
        Assert.NotNull(Host.Slot);
        // Other items still equip while the window is open, so only the pouch use is intercepted.
        var wood = World.Bag.AddItem("Wood", 1); Host.Player.UseItem(World.Bag, wood, true); Assert.True(wood.m_equipped);
    }

    [Fact]
    public void PacksWholeAndSplitDragsOfAllowedItems()
    {
        World.Reset(); World.Open(); var copper = World.Bag.AddItem("CopperOre", 12); var wood = World.Bag.AddItem("Wood", 3);
        // Wood is rejected, since only restricted items and supported metals may be packed.
        World.Drag(wood); Host.Slot.OnDrop(World.Pointer());
        Assert.Equal("Only portal-restricted items and supported metals fit.", Host.WindowText("message"));
        World.Drag(copper, InventoryGrid.Modifier.Split); Host.Slot.OnDrop(World.Pointer());
        // With capacity 5, a split drag of 12 copper packs 5 and leaves 7 in the bag stack.
        Assert.Equal(("Packed 5 × CopperOre.", "CopperOre × 5 / 5\nWeight 50.0", 7), (Host.WindowText("message"), Host.WindowText("details"), copper.m_stack));
        var slot = Host.Slot.GetComponentInParent<InventoryElement>(); Assert.True(slot.m_icon.enabled); Assert.Equal("5", slot.m_amount.text);
        // A second load while the pouch holds a stack is refused until it is emptied.
        World.Drag(copper); Host.Slot.OnDrop(World.Pointer());
        Assert.Equal("Empty the pouch before loading another stack.", Host.WindowText("message"));
        World.Click("Empty pouch"); World.Drag(copper); Host.Slot.OnDrop(World.Pointer());
        Assert.Equal("Packed 5 × CopperOre.", Host.WindowText("message"));
        // Items dragged from the chest grid are refused, because packing only takes from the
        // player inventory.
        World.Click("Empty pouch"); World.Drag(Host.Chest.AddItem("CopperOre", 2), grid: Host.Gui.m_containerGrid); Host.Slot.OnDrop(World.Pointer());
        Assert.Equal("Move the items to your inventory first.", Host.WindowText("message"));
    }

    [Fact]
    public void UnpacksByClickButtonOrLift()
    {
        World.Reset(); var bag = World.Bag; var pouch = World.Open(); var copper = bag.AddItem("CopperOre", 10);
        World.Drag(copper); Host.Slot.OnDrop(World.Pointer());
        // A right click on the slot empties the pouch. The five come back as a new stack at (2,
        // 0), apart from the copper still in the bag.
        Host.Slot.OnPointerClick(World.Pointer(InputButton.Right));
        Assert.Equal(("Pouch emptied.", 5), (Host.WindowText("message"), bag.GetItemAt(2, 0).m_stack));
        World.Click("Empty pouch"); Assert.Equal("The pouch is empty.", Host.WindowText("message"));
        // A lift dropped on a taken slot moves nothing; on an empty slot the contents go there.
        World.Drag(copper); Host.Slot.OnDrop(World.Pointer());
        // The lift ends over the occupied cell (0, 0), so the contents stay stored at 5.
        Host.Slot.OnBeginDrag(World.Pointer()); Host.Slot.OnEndDrag(World.Pointer(over: Host.Gui.m_playerGrid.GetElement(0, 0).m_button.gameObject));
        Assert.Equal("Drop onto an empty inventory slot.", Host.WindowText("message")); Assert.True(Storage.Read(pouch, out var held) && held.m_stack == 5);
        // Dropping the lift on the empty cell (6, 3) places the 5 there and removes the pouch's
        // stored data.
        Host.Slot.OnBeginDrag(World.Pointer()); Host.Gui.OnSelectedItem(Host.Gui.m_playerGrid, null, new Vector2i(6, 3), InventoryGrid.Modifier.Select);
        Assert.Equal(5, bag.GetItemAt(6, 3).m_stack); Assert.False(pouch.m_customData.ContainsKey(Storage.Key));
        // A lift whose contents changed meanwhile moves nothing.
        World.Drag(bag.GetItemAt(6, 3)); Host.Slot.OnDrop(World.Pointer()); Host.Slot.OnBeginDrag(World.Pointer());
        // Unpacking and repacking 4 from (1, 0) during the lift changes the contents, so the later
        // drop must place nothing.
        Storage.Unpack(bag, pouch); Storage.Pack(bag, pouch, bag.GetItemAt(1, 0), 4);
        Host.Gui.OnSelectedItem(Host.Gui.m_playerGrid, null, new Vector2i(7, 3), InventoryGrid.Modifier.Select);
        Assert.Null(bag.GetItemAt(7, 3)); Assert.True(Storage.Read(pouch, out held) && held.m_stack == 4);
        // Fills every free cell, since AddItem returns null once the bag is full.
        while (bag.AddItem("Wood", 1) != null) { }
        World.Click("Empty pouch"); Assert.Equal("Free one inventory slot before unpacking.", Host.WindowText("message"));
    }

    [Fact]
    public void ClosesMovesAndCancels()
    {
        World.Reset(); var pouch = World.Open(); World.Click("×"); Assert.Null(World.Panel);
        // Removing the pouch from the inventory closes the window on the next frame. Zero health
        // does the same in the next step.
        Host.Player.UseItem(World.Bag, pouch, true); World.Bag.GetAllItems().Remove(pouch); Engine.RunFrame(); Assert.Null(World.Panel);
        World.Reset(); World.Open(); Host.Player.m_health = 0; Engine.RunFrame(); Assert.Null(World.Panel);
        World.Reset(); pouch = World.Open();
        var title = World.Panel.Find("Move window").GetComponent<PouchTitleDrag>();
        title.OnBeginDrag(World.Pointer(x: 100, y: 100)); title.OnDrag(World.Pointer(x: 150, y: 80)); title.OnEndDrag(World.Pointer());
        // The title moved from (100, 100) to (150, 80), giving a delta of (50, -20) that is stored
        // in the config.
        Assert.Equal((50f, -20f), (Plugin.Instance.PanelX.Value, Plugin.Instance.PanelY.Value));
        // Dragging far right clamps x to 1920 / 2 - 140 = 820.
        title.OnBeginDrag(World.Pointer()); title.OnDrag(World.Pointer(x: 5000)); Assert.Equal(1920 / 2 - 140, World.Panel.anchoredPosition.x);
        // A separate ConfigFile reading the same file shows the position was saved to disk, not
        // just held in memory.
        var saved = new ConfigFile(Path.Combine(World.ConfigDir, Plugin.Id + ".cfg")).Bind("Interface", "PanelY", 0f, "");
        Assert.Equal(-20f, saved.Value);
        // Escape drops a lift and moves nothing.
        Storage.Pack(World.Bag, pouch, World.Bag.AddItem("CopperOre", 3)); Host.Slot.OnBeginDrag(World.Pointer());
        // Escape during a lift cancels it, so the later select on (5, 3) moves nothing and 3 stay
        // packed.
        Keyboard.current.escapeKey.Press(); Engine.RunFrame();
        Host.Gui.OnSelectedItem(Host.Gui.m_playerGrid, null, new Vector2i(5, 3), InventoryGrid.Modifier.Select);
        Assert.Null(World.Bag.GetItemAt(5, 3)); Assert.True(Storage.Read(pouch, out var held) && held.m_stack == 3);
    }
}
