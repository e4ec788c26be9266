// Stand-in for Unity's UI packages: UnityEngine.Events, UnityEngine.UI (uGUI), EventSystems,
// TextMeshPro (TMPro), the Modern UI Pack (Michsky.MUIP), the Input System's Mouse and Keyboard,
// and the namespaces the scripts import without using (SceneManagement, UIElements, Networking).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> calls = new List<Action>();
        public void AddListener(Action a) => calls.Add(a);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
    public class UnityEvent<T>
    {
        readonly List<Action<T>> calls = new List<Action<T>>();
        public void AddListener(Action<T> a) => calls.Add(a);
        public void Invoke(T v) { foreach (var c in calls.ToArray()) c(v); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component { public Color color = Color.white; }
    public class RawImage : Graphic { public Texture texture; }
    public class Selectable : Component { public bool interactable = true; }
    public class Button : Selectable { public UnityEvent onClick = new UnityEvent(); }
    public class Slider : Selectable
    {
        float _value;
        public float minValue = 0, maxValue = 1;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float value
        {
            get => _value;
            set { float v = Mathf.Clamp(value, minValue, maxValue); if (v == _value) return; _value = v; onValueChanged.Invoke(v); }
        }
        public void SetValueWithoutNotify(float v) => _value = Mathf.Clamp(v, minValue, maxValue);
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position;
    }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    /// <summary>The pointer is over no UI element: the host reaches UI objects by name (hover, click).</summary>
    public class EventSystem
    {
        public static EventSystem current { get; } = new EventSystem();
        /// <summary>
        /// Always false, unlike Unity, where it reports whether the pointer is over a UI object the
        /// event system can hit.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text = ""; }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        string _text = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public string text { get => _text; set { if (_text == value) return; _text = value ?? ""; onValueChanged.Invoke(_text); } }
    }
}

namespace Michsky.MUIP
{
    public class SliderManager : MonoBehaviour { public UnityEngine.UI.Slider mainSlider; }
    public class ButtonManager : MonoBehaviour
    {
        public Sprite buttonIcon;
        public void SetIcon(Sprite icon) => buttonIcon = icon;
    }
    public class NotificationManager : MonoBehaviour
    {
        public int openCount;
        public void Open() { openCount++; Debug.Log("[Notification] " + name + " opened"); }
    }
    public class ProgressBar : MonoBehaviour
    {
        public float currentPercent;
        /// <summary>
        /// Does nothing here, so setting currentPercent changes nothing visible.
        /// </summary>
        public void UpdateUI() { }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl<T> where T : struct
    {
        readonly Func<T> read;
        internal InputControl(Func<T> read) { this.read = read; }
        public T ReadValue() => read();
    }
    public class ButtonControl
    {
        readonly KeyCode[] keys;
        internal ButtonControl(params KeyCode[] keys) { this.keys = keys; }
        public bool isPressed => Array.Exists(keys, Input.GetKey);
        public bool wasPressedThisFrame => Array.Exists(keys, Input.GetKeyDown);
        public bool wasReleasedThisFrame => Array.Exists(keys, Input.GetKeyUp) && !isPressed;
    }
    public class KeyControl : ButtonControl { internal KeyControl(params KeyCode[] keys) : base(keys) { } }

    /// <summary>Reads the same state as the legacy Input class.</summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        /// <summary>
        /// Reads the pointer the host set through Input.MoveMouse, not a real device as in the
        /// Input System.
        /// </summary>
        public InputControl<Vector2> position { get; } = new InputControl<Vector2>(() => Input.mousePosition);
        public InputControl<Vector2> delta { get; } = new InputControl<Vector2>(() => Input.mouseDelta);
        public InputControl<Vector2> scroll { get; } = new InputControl<Vector2>(() => Input.scrollDelta);
        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
    }
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl shiftKey { get; } = new KeyControl(KeyCode.LeftShift, KeyCode.RightShift);
        public KeyControl ctrlKey { get; } = new KeyControl(KeyCode.LeftControl, KeyCode.RightControl);
        public KeyControl deleteKey { get; } = new KeyControl(KeyCode.Delete);
        public KeyControl iKey { get; } = new KeyControl(KeyCode.I);
    }
}

namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.UIElements { public class VisualElement { } }
namespace UnityEngine.Networking { public class UnityWebRequest { } }
