// Engine stand-in (Unity): uGUI selectables (Button, InputField, Slider) with their state and events.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// Transition, colors and sprite state are only stored; nothing in this class tints or
        /// swaps the target graphic on hover or press, as Unity's Selectable does.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Password }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string _text = "";
        Text _textComponent;
        Graphic _placeholder;
        ContentType _contentType;
        bool _focused;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                UpdateDisplay();
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string input) { _text = input ?? ""; UpdateDisplay(); }

        public Text textComponent { get => _textComponent; set { _textComponent = value; UpdateDisplay(); } }
        public Graphic placeholder { get => _placeholder; set { _placeholder = value; UpdateDisplay(); } }
        public ContentType contentType { get => _contentType; set { _contentType = value; UpdateDisplay(); } }

        public bool isFocused
        {
            get
            {
                if (!_focused) return false;
                var es = EventSystem.current;
                return es == null || es.currentSelectedGameObject == gameObject;
            }
        }

        /// <summary>
        /// Focuses at once here; in Unity, the field becomes focused on its next update.
        /// </summary>
        public void ActivateInputField() { Select(); _focused = true; }

        public void DeactivateInputField()
        {
            _focused = false;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
        }

        // What the text component shows: the text, or stars for a password; the placeholder only while empty.
        internal string DisplayText => _contentType == ContentType.Password ? new string('*', _text.Length) : _text;

        void UpdateDisplay()
        {
            if (_textComponent != null) _textComponent.text = DisplayText;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }

        // The device console typing into the field: focus, replace the text, then end the edit and submit.
        internal void StandInType(string value)
        {
            ActivateInputField();
            text = value;
            DeactivateInputField();
            onEndEdit.Invoke(_text);
            onSubmit.Invoke(_text);
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float _min, _max = 1f, _value;
        bool _whole;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// Fill and handle rects are only stored; nothing here resizes or moves them to follow the
        /// value, as Unity's Slider does.
        /// </summary>
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }

        public float minValue { get => _min; set { _min = value; Set(_value, true); } }
        public float maxValue { get => _max; set { _max = value; Set(_value, true); } }
        public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value, true); } }
        public float value { get => _value; set => Set(value, true); }

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Math.Min(_min, _max), Math.Max(_min, _max));
            if (_whole) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
