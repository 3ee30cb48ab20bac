// Stand-in for TextMesh Pro (TMPro): text components that keep their text and settings, and an input field
// whose events run their listeners. EngineHost.Type/Submit drive the field as a player would.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft }

    public enum TextOverflowModes { Ellipsis }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        private string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }

        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }

        private string m_text = "";

        public string text
        {
            get => m_text;
            set
            {
                string was = m_text;
                SetTextWithoutNotify(value);
                if (was != m_text) onValueChanged.Invoke(m_text);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            m_text = input ?? "";
            if (textComponent != null) textComponent.text = m_text;
        }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);

        /// <summary>True while the field has the keyboard; a host may set it as a player's click would.</summary>
        public bool isFocused { get; set; }

        public void ActivateInputField() => isFocused = true;
    }
}

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Types into a field: it takes the keyboard, its text is set, and onValueChanged runs.</summary>
        public static void Type(TMPro.TMP_InputField field, string text)
        {
            field.ActivateInputField();
            field.text = text;
        }

        /// <summary>Presses Enter in a field: onSubmit runs, then the field lets go of the keyboard (onEndEdit).</summary>
        public static void Submit(TMPro.TMP_InputField field)
        {
            field.onSubmit.Invoke(field.text);
            field.isFocused = false;
            field.onEndEdit.Invoke(field.text);
        }
    }
}
