// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems), the Input
// System (UnityEngine.InputSystem) and TextMesh Pro (TMPro). Written from the plug-in's calls.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction action) => listeners.Add(action);
        public void Invoke() { foreach (var action in listeners.ToArray()) action(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color = Color.white; public bool raycastTarget = true; public Material material; }
    public class Image : Graphic { public enum Type { Simple, Sliced } public Sprite sprite; public Type type; public bool preserveAspect; }
    public struct Navigation { public enum Mode { None, Automatic } public Mode mode; }
    // A click on the button (the host calls onClick.Invoke() as a click would) runs its listeners.
    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new(); public Graphic targetGraphic; public Navigation navigation = new() { mode = Navigation.Mode.Automatic };
    }
}

namespace UnityEngine.EventSystems
{
    public struct RaycastResult { public GameObject gameObject; }
    // Filled by the host: which button, where, and what the pointer is over.
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button; public Vector2 position; public RaycastResult pointerCurrentRaycast;
    }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData e); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData e); }
    public interface IDragHandler { void OnDrag(PointerEventData e); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData e); }
    public interface IDropHandler { void OnDrop(PointerEventData e); }
}

namespace UnityEngine.InputSystem
{
    public class Vector2Control { public Vector2 value; public Vector2 ReadValue() => value; }
    // Press() holds the button down for the next frame only.
    public class ButtonControl { int pressedFrame = -1; public void Press() => pressedFrame = Time.frameCount + 1; public bool wasPressedThisFrame => pressedFrame == Time.frameCount; }
    public class Mouse { public static Mouse current = new(); public Vector2Control position = new(); public ButtonControl rightButton = new(); }
    public class Keyboard { public static Keyboard current = new(); public ButtonControl escapeKey = new(); }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public class TMP_Text : UnityEngine.UI.Graphic { public string text = ""; public TMP_FontAsset font; public float fontSize = 16; public TextAlignmentOptions alignment; public TextWrappingModes textWrappingMode; }
    public class TextMeshProUGUI : TMP_Text { }
}
