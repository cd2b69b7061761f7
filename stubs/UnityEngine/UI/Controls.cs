// Stand-in for Unity's UnityEngine.UI controls: they keep their state and raise their events as Unity's do.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        /// <summary>
        /// Empty, where Unity's Selectable updates its selection state and plays its transition on
        /// targetGraphic; this stub shows no selected look.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    // Host: click with OnPointerClick (left button; nothing happens while not interactable or inactive).
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && interactable) onClick.Invoke();
        }
    }

    // Host: type by setting text (it fires onValueChanged, as Unity's does); focus follows the EventSystem's selection.
    public class InputField : Selectable
    {
        public enum ContentType { Password = 7 }
        public enum LineType { SingleLine, MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }

        string _text = "";
        Text _textComponent;
        ContentType _contentType;
        bool _focused;

        public OnChangeEvent onValueChanged { get; set; } = new();
        public Graphic placeholder { get; set; }
        public Text textComponent { get => _textComponent; set { _textComponent = value; UpdateLabel(); } }
        public ContentType contentType { get => _contentType; set { _contentType = value; UpdateLabel(); } }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused => _focused;

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                UpdateLabel();
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField()
        {
            // Focuses at once, where Unity's waits for its next LateUpdate and returns early
            // without a text component that has a font.
            if (_focused || !IsActive() || !interactable) return;
            _focused = true;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField() => _focused = false;

        /// <summary>
        /// Empty, as there is no caret here; Unity's moves the caret to the end of the text.
        /// </summary>
        public void MoveTextEnd(bool shift) { }
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        void OnDisable() => DeactivateInputField();

        // What Unity draws: the text (starred for passwords), and the placeholder only while it is empty.
        void UpdateLabel()
        {
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
            if (_textComponent != null) _textComponent.text = _contentType == ContentType.Password ? new string('*', _text.Length) : _text;
        }
    }

    // Host: move it by setting value (clamped, rounded when wholeNumbers; fires onValueChanged when it changes).
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float _min, _max = 1, _value;
        bool _whole;

        public SliderEvent onValueChanged { get; set; } = new();
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float minValue { get => _min; set { _min = value; Set(_value); } }
        public float maxValue { get => _max; set { _max = value; Set(_value); } }
        public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value); } }
        public float value { get => _value; set => Set(value); }

        void Set(float v)
        {
            v = Mathf.Clamp(v, _min, _max);
            if (_whole) v = System.MathF.Round(v);
            if (v == _value) return;
            // Unity's also moves the fillRect and handleRect anchors here; this stub leaves them
            // as they are.
            _value = v;
            onValueChanged.Invoke(v);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1;
    }
}
