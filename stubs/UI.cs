// Stand-in for Unity's UI (UnityEngine.Events, UnityEngine.EventSystems, UnityEngine.UI) and
// TextMeshPro (TMPro): events, graphics, buttons, scroll views and text fields, as far as the
// plug-in and the game stand-in call them. Clicks, scrolls and typing arrive as Unity delivers them.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 scrollDelta;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<int> indices = new List<int>();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); indices.Clear(); }
        /// <summary>
        /// Only the position is kept here. Unity's VertexHelper also stores each vertex's color and
        /// UV.
        /// </summary>
        public void AddVert(Vector3 position, Color color, Vector2 uv0) => positions.Add(position);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        /// <summary>The geometry of the last build, which happens when the graphic is enabled.</summary>
        public readonly VertexHelper built = new VertexHelper();
        public RectTransform rectTransform => transform as RectTransform;

        protected virtual void OnEnable() => OnPopulateMesh(built);

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform ? rectTransform.rect : default;
            vh.AddVert(new Vector2(r.x, r.y), color, Vector2.zero);
            vh.AddVert(new Vector2(r.x, r.y + r.height), color, new Vector2(0, 1));
            vh.AddVert(new Vector2(r.x + r.width, r.y + r.height), color, Vector2.one);
            vh.AddVert(new Vector2(r.x + r.width, r.y), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RectMask2D : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        private static Selectable selected;
        public virtual bool IsInteractable() => interactable;
        // Selecting another control ends the edit of the field that was selected, as Unity's deselect does.
        public virtual void Select()
        {
            if (selected != this && selected is TMPro.TMP_InputField field && field) field.DeactivateInputField();
            selected = this;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // A click acts only on an active, interactable button, as Unity's Button.Press does; the press selects it first.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            Select();
            onClick.Invoke();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
        public float value, size;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        private float Hidden => content && viewport ? Mathf.Max(0, content.rect.height - viewport.rect.height) : 0;
        /// <summary>
        /// This does nothing. Unity's StopMovement sets the scroll velocity to zero, and this stub
        /// keeps no velocity.
        /// </summary>
        public void StopMovement() { }

        // 1 is the top of the content and 0 its bottom, as in Unity.
        public float verticalNormalizedPosition
        {
            get => Hidden <= 0 ? 1 : 1 - content.anchoredPosition.y / Hidden;
            set => MoveTo(Mathf.Clamp01(1 - value) * Hidden);
        }

        public virtual void OnScroll(PointerEventData data)
        {
            // This always clamps to the scrollable range, whatever movementType says. Unity clamps
            // at once only for Clamped, letting Elastic content overshoot and spring back. This
            // stub also scrolls while inactive, where Unity's OnScroll first checks IsActive.
            if (vertical) MoveTo(Mathf.Clamp(content.anchoredPosition.y - data.scrollDelta.y * scrollSensitivity, 0, Hidden));
        }

        private void MoveTo(float y)
        {
            if (!content) return;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
            if (verticalScrollbar) verticalScrollbar.value = verticalNormalizedPosition;
            onValueChanged.Invoke(new Vector2(0, verticalNormalizedPosition));
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public sealed class TMP_FontAsset : ScriptableObject { }
    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, Midline, MidlineRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_Text : MaskableGraphic
    {
        private string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, richText = true;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        /// <summary>Half the font size a character, as a plain measure of the text's width.</summary>
        public float preferredWidth => value.Length * fontSize * .5f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        private string value = "";
        private bool focused;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public LineType lineType;
        public int characterLimit;
        public bool richText = true, restoreOriginalTextOnEscape = true;
        public bool wasCanceled { get; private set; }
        public bool isFocused => focused;

        public string text
        {
            get => value;
            set { string old = this.value; SetTextWithoutNotify(value); if (old != this.value) onValueChanged.Invoke(this.value); }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (textComponent) textComponent.text = value;
            if (placeholder) placeholder.gameObject.SetActive(value.Length == 0);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable()) { Select(); ActivateInputField(); }
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            focused = true;
            wasCanceled = false;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(value);
        }

        // A focused field takes the frame's typed text; Escape cancels it and Enter submits it.
        protected virtual void LateUpdate()
        {
            if (!focused) return;
            // Escape here keeps whatever text earlier frames typed. TMP_InputField with
            // restoreOriginalTextOnEscape set would restore the text the edit began with.
            if (Input.GetKeyDown(KeyCode.Escape)) { wasCanceled = true; DeactivateInputField(); return; }
            string typed = value;
            foreach (char c in Input.inputString)
                if (c == '\b') { if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1); }
                else if ((c != '\n' && c != '\r' || lineType != LineType.SingleLine) && (characterLimit == 0 || typed.Length < characterLimit)) typed += c;
            text = typed;
            if (Input.GetKeyDown(KeyCode.Return)) { onSubmit.Invoke(value); DeactivateInputField(); }
        }

        protected virtual void OnDisable() => DeactivateInputField();
    }
}
