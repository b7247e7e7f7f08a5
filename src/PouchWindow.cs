/*
 * Shows a draggable window for one pouch item over the inventory GUI, with a single slot, a
 * details line, a message line and an Empty button. Open records the pouch and rebuilds the panel,
 * and Update closes it once the pouch leaves the local player's inventory or the GUI hides. Items
 * in the native inventory drag are read through reflection and passed to Storage.Pack. The stored
 * stack is lifted as a cursor icon and goes through Storage.Unpack when dropped on an empty
 * player-grid slot or when the slot is right-clicked. PouchSlotInput forwards slot pointer events,
 * and PouchTitleDrag moves and clamps the panel.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SmugglersPouch;

public sealed class PouchWindow : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. OnDestroy clears it only while it still points at this component, so the
    /// static entry points do nothing when no window exists.
    /// </summary>
    internal static PouchWindow Instance;
    /// <summary>
    /// Private InventoryGui and InventoryGrid members reached by reflection: the native drag item,
    /// its source inventory and split amount, the drag setup method, and the grid cell lookup.
    /// </summary>
    static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    static readonly FieldInfo DragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    static readonly FieldInfo DragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    static readonly MethodInfo ElementPos = AccessTools.Method(typeof(InventoryGrid), "GetElementPos");
    /// <summary>
    /// The pouch being shown. Null means the window is closed and Update does nothing.
    /// </summary>
    ItemDrop.ItemData pouch;
    RectTransform panel;
    InventoryElement slot;
    TMP_Text details, message;
    TMP_FontAsset font;
    Image dragIcon;
    /// <summary>
    /// Snapshot of the pouch payload taken at lift time. DropTo unpacks only if the pouch still
    /// holds this exact string, so contents changed during a lift are not unpacked.
    /// </summary>
    string dragPayload;
    /// <summary>
    /// Frame number up to which Click is ignored; set by EndLift.
    /// </summary>
    int suppressClick;
    /// <summary>
    /// True while the stored stack follows the cursor as dragIcon.
    /// </summary>
    bool lifting;

    void Awake() { Instance = this; }
    internal static void Open(ItemDrop.ItemData item)
    {
        // Opens only when the inventory GUI is visible and the item is a pouch owned by the living
        // local player.
        if (!Instance || !InventoryGui.instance || !InventoryGui.IsVisible() ||
            !Storage.Owned(Player.m_localPlayer.GetInventory(), item)) return;
        // Ends any native drag and any earlier lift before switching pouches, then rebuilds the
        // panel from scratch.
        ClearNative(); Instance.CancelLift(); Instance.pouch = item; Instance.Build(); Instance.Draw();
    }
    static void ClearNative()
    {
        // Calls SetupDragItem with a null item, a null inventory and a zero amount.
        if (InventoryGui.instance) SetupDrag.Invoke(InventoryGui.instance, new object[] { null, null, 0 });
    }
    void Close()
    {
        CancelLift();
        // The panel is deactivated before Destroy so it disappears this frame, because Destroy
        // takes effect later.
        pouch = null; if (panel) { panel.gameObject.SetActive(false); Destroy(panel.gameObject); }
        panel = null;
    }
    void OnDestroy() { Close(); if (Instance == this) Instance = null; }
    void Update()
    {
        if (pouch == null) return;
        // Closes the window when the player is gone or dead, the inventory GUI is hidden, or the
        // pouch has left the inventory.
        if (!Player.m_localPlayer || !InventoryGui.IsVisible() || !Storage.Owned(Player.m_localPlayer.GetInventory(), pouch)) { Close(); return; }
        if (lifting && dragIcon)
        {
            // The preview tracks the cursor in screen space. Escape or the right mouse button
            // cancels the lift.
            if (Mouse.current != null) dragIcon.transform.position = Mouse.current.position.ReadValue();
            if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) || (Mouse.current != null && Mouse.current.rightButton.wasPressedThisFrame))
                CancelLift();
        }
    }
    /// <summary>
    /// Creates a top-left-anchored Image rectangle. y counts downward, so it is stored negated.
    /// </summary>
    RectTransform Box(string name, Transform parent, float x, float y, float w, float h, Color colour)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image)); RectTransform r = (RectTransform)go.transform; r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        go.GetComponent<Image>().color = colour; return r;
    }
    TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, int size)
    {
        // The object stays inactive while the text component is configured and is activated at the
        // end.
        var go = new GameObject("Label", typeof(RectTransform)); go.SetActive(false); RectTransform r = (RectTransform)go.transform; r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        var tmp = go.AddComponent<TextMeshProUGUI>(); tmp.font = font; tmp.text = text; tmp.fontSize = size; tmp.color = new Color(.85f, .75f, .52f);
        // Labels ignore raycasts, so clicks reach the button or slot beneath them.
        tmp.raycastTarget = false; tmp.alignment = TextAlignmentOptions.Center; tmp.textWrappingMode = TextWrappingModes.Normal; go.SetActive(true); return tmp;
    }
    void Button(Transform parent, string text, float x, float y, float w, System.Action action)
    {
        var r = Box(text, parent, x, y, w, 30, new Color(.23f, .16f, .10f, 1)); var b = r.gameObject.AddComponent<Button>();
        b.targetGraphic = r.GetComponent<Image>(); b.onClick.AddListener(() => action()); Label(r, text, 0, 3, w, 25, 16);
    }
    void Build()
    {
        // Any earlier panel is destroyed, so repeated Open calls leave a single panel.
        if (panel) { panel.gameObject.SetActive(false); Destroy(panel.gameObject); }
        InventoryGui gui = InventoryGui.instance; font = gui.m_playerName.font;
        // Parented next to the player inventory, centred, and then offset by the saved PanelX and
        // PanelY values.
        panel = Box("Smuggler's Pouch", gui.m_player.parent, 0, 0, 280, 280, new Color(.20f, .14f, .10f, .99f));
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
        panel.anchoredPosition = new Vector2(Plugin.Instance.PanelX.Value, Plugin.Instance.PanelY.Value);
        Image sample = gui.m_player.GetComponent<Image>();
        // Borrows the player panel's background sprite, or a child image named bkg or background.
        // If no such image is found, the flat colour stays.
        if (!sample || !sample.sprite)
            sample = gui.m_player.GetComponentsInChildren<Image>(true).FirstOrDefault(i =>
                i.sprite && (i.name.Equals("bkg", System.StringComparison.OrdinalIgnoreCase) || i.name.Equals("background", System.StringComparison.OrdinalIgnoreCase)));
        if (sample)
        {
            Image background = panel.GetComponent<Image>();
            background.sprite = sample.sprite; background.type = sample.type; background.material = sample.material; background.color = sample.color;
        }
        panel.SetAsLastSibling();
        // Scales the panel to match the player grid's world scale. For example, a grid lossy scale
        // of 0.8 under a parent at 0.5 gives a localScale of 1.6. This is skipped when the parent
        // scale is zero, which avoids a division by zero.
        if (panel.parent.lossyScale.x != 0)
            panel.localScale = Vector3.one * (gui.m_playerGrid.m_gridRoot.lossyScale.x / panel.parent.lossyScale.x);
        // Transparent title strip that stops short of the close button at x 248.
        RectTransform drag = Box("Move window", panel, 0, 0, 246, 35, Color.clear);
        Label(drag, "SMUGGLER'S POUCH", 5, 6, 235, 26, 19);
        var mover = drag.gameObject.AddComponent<PouchTitleDrag>(); mover.Target = panel;
        Button(panel, "×", 248, 2, 30, Close);

        // The native slot prefab is created under an inactive holder. Its own input, drag and
        // tooltip handlers are therefore removed before any of them run, and the slot is then
        // moved onto the panel.
        var holder = new GameObject("Slot holder", typeof(RectTransform)); holder.SetActive(false); holder.transform.SetParent(panel, false);
        var go = Object.Instantiate(gui.m_playerGrid.m_elementPrefab, holder.transform);
        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
        r.anchoredPosition = new Vector2(100, -45); r.sizeDelta = new Vector2(80, 80); r.localScale = Vector3.one;
        foreach (var input in go.GetComponentsInChildren<UIInputHandler>(true)) Object.DestroyImmediate(input);
        foreach (var dragHandler in go.GetComponentsInChildren<UIDragHandler>(true)) Object.DestroyImmediate(dragHandler);
        foreach (var tooltip in go.GetComponentsInChildren<UITooltip>(true)) Object.DestroyImmediate(tooltip);
        slot = go.GetComponent<InventoryElement>(); slot.Initialize(0, 0);
        // Replaces the prefab's click listeners and turns off navigation, so only PouchSlotInput
        // reacts to the slot.
        slot.m_button.onClick = new Button.ButtonClickedEvent();
        Navigation navigation = slot.m_button.navigation; navigation.mode = Navigation.Mode.None; slot.m_button.navigation = navigation;
        // Only the button's target graphic takes raycasts, so pointer events land on the object
        // that carries PouchSlotInput.
        foreach (var graphic in go.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        slot.m_button.targetGraphic.raycastTarget = true;
        // Hides the equipped, queued, no-teleport, food, quality, selection, durability and
        // binding markers.
        slot.m_equiped.enabled = slot.m_queued.enabled = slot.m_noteleport.enabled = slot.m_food.enabled = slot.m_quality.enabled = false;
        slot.m_selected.SetActive(false);
        slot.m_durability.gameObject.SetActive(false);
        Transform binding = go.transform.Find("binding");
        if (binding) binding.gameObject.SetActive(false);
        slot.m_button.gameObject.AddComponent<PouchSlotInput>().Window = this;
        // The position is set again after reparenting, to keep the slot at 100, -45 in panel
        // space.
        r.SetParent(panel, false);
        r.anchoredPosition = new Vector2(100, -45);
        Object.Destroy(holder);

        details = Label(panel, "", 10, 132, 260, 44, 16);
        message = Label(panel, "Drag restricted items in; drag contents to an empty inventory slot. Right-click contents or use Empty pouch.", 10, 179, 260, 60, 14);
        // Unpacks to the first free slot and shows the message that Storage returns.
        Button(panel, "Empty pouch", 60, 244, 160, () => { ClearNative(); CancelLift(); message.text = Storage.Unpack(Player.m_localPlayer.GetInventory(), pouch); Draw(); });
        // Clamps the saved position in case it lies outside the parent rectangle.
        PouchTitleDrag.Clamp(panel);
    }
    void Draw()
    {
        // Read returns false for an unreadable payload and true with a null item for an empty
        // pouch. The icon and count show only when the read succeeds and an item exists.
        bool readable = Storage.Read(pouch, out ItemDrop.ItemData item);
        slot.m_icon.enabled = readable && item != null; if (slot.m_icon.enabled) slot.m_icon.sprite = item.GetIcon();
        slot.m_amount.enabled = readable && item != null; if (slot.m_amount.enabled) slot.m_amount.text = item.m_stack.ToString();
        // Three cases: unreadable; empty with the capacity; or name × stack / capacity plus the
        // pouch weight.
        details.text = !readable ? "Unreadable contents — preserved" : item == null
            ? "Empty · capacity " + Plugin.Instance.Capacity.Value
            : Localization.instance.Localize(item.m_shared.m_name) + " × " + item.m_stack + " / " + Plugin.Instance.Capacity.Value +
              "\nWeight " + pouch.GetWeight(-1).ToString("0.0");
    }
    internal void Accept()
    {
        if (!HoldsPouch()) return;
        InventoryGui gui = InventoryGui.instance;
        if (!(DragItem.GetValue(gui) is ItemDrop.ItemData source)) return;
        // Only drags that come from the local player's inventory are packed. Drags from other
        // inventories get a message and are left as they are.
        if (!(DragInventory.GetValue(gui) is Inventory inv) || inv != Player.m_localPlayer.GetInventory())
        { message.text = "Move the items to your inventory first."; return; }
        // The native split amount caps how many items are packed, and the native drag is ended
        // before packing.
        int requestedAmount = (int)DragAmount.GetValue(gui);
        ClearNative(); CancelLift();
        message.text = Storage.Pack(inv, pouch, source, requestedAmount); Draw();
    }

    internal void Click(PointerEventData e)
    {
        // Ignores the click that follows a finished lift, and any click once the pouch is no
        // longer held.
        if (Time.frameCount <= suppressClick || !HoldsPouch()) return;
        // Right-click unpacks to the first free slot. A left click packs during a native drag,
        // cancels an active lift, and otherwise starts a lift.
        if (e.button == PointerEventData.InputButton.Right)
        {
            ClearNative(); CancelLift();
            message.text = Storage.Unpack(Player.m_localPlayer.GetInventory(), pouch); Draw(); return;
        }
        if (DragItem.GetValue(InventoryGui.instance) != null) { Accept(); return; }
        if (lifting) { CancelLift(); return; }
        BeginLift(e);
    }

    internal void BeginLift(PointerEventData e)
    {
        // Only a left button with no native drag active starts a lift, and only when the pouch
        // reads as holding an item.
        if (e.button != PointerEventData.InputButton.Left || !HoldsPouch() || DragItem.GetValue(InventoryGui.instance) != null) return;
        if (!Storage.Read(pouch, out ItemDrop.ItemData item) || item == null) return;
        CancelLift();
        lifting = true;
        // Nothing leaves the pouch yet. The payload is kept so that DropTo can compare against it.
        dragPayload = pouch.m_customData[Storage.Key];
        // The preview goes on the root canvas, so it draws above the panel and can follow the
        // cursor anywhere.
        Canvas root = panel.GetComponentInParent<Canvas>().rootCanvas;
        RectTransform r = Box("Pouch contents preview", root.transform, 0, 0, 64, 64, Color.white);
        dragIcon = r.GetComponent<Image>(); dragIcon.sprite = item.GetIcon();
        dragIcon.raycastTarget = false; dragIcon.preserveAspect = true; dragIcon.transform.position = e.position;
    }

    internal void EndLift(PointerEventData e)
    {
        if (!lifting) return;
        // A release over a cell of the player's own grid unpacks to that cell. A release anywhere
        // else cancels the lift.
        var target = e.pointerCurrentRaycast.gameObject;
        InventoryGrid grid = target ? target.GetComponentInParent<InventoryGrid>() : null;
        InventoryElement element = target ? target.GetComponentInParent<InventoryElement>() : null;
        if (grid == InventoryGui.instance.m_playerGrid && element)
            DropTo(grid, (Vector2i)ElementPos.Invoke(grid, new object[] { element }));
        else CancelLift();
        // Suppresses Click for this frame and the next, so the same press does not also act as a
        // click.
        suppressClick = Time.frameCount + 1;
    }

    internal bool DropTo(InventoryGrid grid, Vector2i pos)
    {
        if (!lifting) return false;
        // The lift always ends here. Unpacking happens only on the player grid, and only while the
        // pouch payload still equals the lifted one.
        string id = dragPayload; CancelLift();
        if (HoldsPouch() && grid == InventoryGui.instance.m_playerGrid &&
            pouch.m_customData.ContainsKey(Storage.Key) && pouch.m_customData[Storage.Key] == id)
        { message.text = Storage.Unpack(Player.m_localPlayer.GetInventory(), pouch, pos); Draw(); }
        // Returns true whenever a lift was active, even if nothing was unpacked, so the patch
        // skips the native selection.
        return true;
    }
    internal void CancelLift()
    {
        lifting = false; dragPayload = null;
        if (dragIcon) Destroy(dragIcon.gameObject); dragIcon = null;
    }
    bool HoldsPouch()
    {
        // True when a pouch is shown and is still owned by the living local player.
        return pouch != null && Player.m_localPlayer &&
               Storage.Owned(Player.m_localPlayer.GetInventory(), pouch);
    }

    /// <summary>
    /// Runs before InventoryGui.OnSelectedItem and receives its first and third arguments, the grid
    /// and the cell. Returning false skips the native method.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    static class DropContents
    {
        static bool Prefix(InventoryGrid __0, Vector2i __2)
        {
            // A lifted payload dropped on the inventory replaces the native selection.
            return !PouchWindow.Instance || !PouchWindow.Instance.DropTo(__0, __2);
        }
    }
}

/// <summary>
/// Relays slot pointer events to the window. OnDrag is empty, but implementing IDragHandler is what
/// lets Unity send the begin-drag and end-drag events.
/// </summary>
public sealed class PouchSlotInput : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    internal PouchWindow Window;
    public void OnPointerClick(PointerEventData e) { Window.Click(e); }
    public void OnBeginDrag(PointerEventData e) { Window.BeginLift(e); }
    public void OnDrag(PointerEventData e) { }
    public void OnEndDrag(PointerEventData e) { Window.EndLift(e); }
    public void OnDrop(PointerEventData e) { Window.Accept(); }
}

/// <summary>
/// Moves the window by its title strip and saves the final position.
/// </summary>
public sealed class PouchTitleDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal RectTransform Target; Vector2 start, mouse;
    public void OnBeginDrag(PointerEventData e) { start = Target.anchoredPosition; mouse = e.position; }
    public void OnDrag(PointerEventData e)
    {
        // Divides the cursor's screen delta by the parent's scale to get anchored units. With a
        // parent scale of 0.5, a 100-pixel move shifts the panel 200 units.
        Target.anchoredPosition = start + (e.position - mouse) / Target.parent.lossyScale.x; Clamp(Target);
    }
    public void OnEndDrag(PointerEventData e)
    {
        // Stores the final position in PanelX and PanelY, which Build reads on the next open.
        Plugin.Instance.PanelX.Value = Target.anchoredPosition.x; Plugin.Instance.PanelY.Value = Target.anchoredPosition.y;
    }
    internal static void Clamp(RectTransform t)
    {
        // Keeps the scaled half-size inside the parent, assuming centred anchors. A 280 by 280
        // panel at scale 1 inside a 1920 by 1080 parent stays within x -820 to 820 and y -400 to
        // 400.
        if (t.parent is not RectTransform parent) return;
        Vector2 half = Vector2.Scale(t.rect.size, t.localScale) * .5f;
        t.anchoredPosition = new Vector2(
            Mathf.Clamp(t.anchoredPosition.x, -parent.rect.width * .5f + half.x, parent.rect.width * .5f - half.x),
            Mathf.Clamp(t.anchoredPosition.y, -parent.rect.height * .5f + half.y, parent.rect.height * .5f - half.y));
    }
}
