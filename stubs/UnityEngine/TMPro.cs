// Stand-in for TextMesh Pro (TMPro): text components hold their text and settings; the input field raises
// its events when its text is set. No glyph layout: preferred sizes are estimated from the text length.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
        Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Black = 900 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial class TMP_Asset : UnityEngine.Object { }
    public partial class TMP_FontAsset : TMP_Asset
    {
        public Material material { get; set; }
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font?.name ?? "", material = new Material((Shader)null) };
    }
    public partial class TMP_SpriteAsset : TMP_Asset { }

    public partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string value) => text = value;
        /// <summary>
        /// Only the literal "{0}" is replaced in this stub, so a TMP format such as "{0:2}", which
        /// TMP fills with two decimals, is left in the text unchanged.
        /// </summary>
        public void SetText(string format, float arg0) => text = format.Replace("{0}", arg0.ToString());
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Unlike TMP, where reading fontMaterial gives an instance material for this text alone,
        /// this stub returns the shared material itself.
        /// </summary>
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        /// <summary>
        /// alignment, horizontalAlignment and verticalAlignment are separate values in this stub,
        /// so setting one does not change the others, unlike TMP, which derives them from each
        /// other.
        /// </summary>
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool autoSizeTextContainer { get; set; }
        public bool raycastTargetText { get; set; }
        /// <summary>
        /// Always false in this stub, whatever the length of the text, unlike TMP, which measures
        /// the laid-out text.
        /// </summary>
        public bool isTextOverflowing => false;
        public float preferredWidth => text.Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f * (1 + text.Split('\n').Length - 1);
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public Bounds textBounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string t) => new Vector2(t.Length * fontSize * 0.5f, fontSize * 1.2f);
        /// <summary>
        /// The width and height are ignored in this stub.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetPreferredValues(string t, float width, float height) => GetPreferredValues(t);
        /// <summary>
        /// An empty body in this stub, unlike TMP, which regenerates the text mesh.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) { }
    }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<MeshRenderer>();
        public int sortingOrder { get; set; }
    }

    public partial class TMP_InputField : Selectable, ISubmitHandler, ISelectHandler, IDeselectHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public partial class SelectionEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public TMP_Text textComponent;
        public Graphic placeholder;
        public RectTransform textViewport;
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public InputType inputType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        public bool richText { get; set; }
        public int caretPosition { get; set; }
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public Color caretColor { get; set; } = Color.black;
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }
        public void SetTextWithoutNotify(string value) => SetText(value, false);
        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (notify) onValueChanged.Invoke(value);
        }
        public void ActivateInputField() { isFocused = true; onSelect.Invoke(m_Text); }
        public void DeactivateInputField() => DeactivateInputField(false);
        public void DeactivateInputField(bool clearSelection) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); onDeselect.Invoke(m_Text); }
        public override void Select() { base.Select(); ActivateInputField(); }
        public void OnSubmit(BaseEventData eventData) { onSubmit.Invoke(m_Text); DeactivateInputField(); }
        public void OnSelect(BaseEventData eventData) => ActivateInputField();
        public void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public void ForceLabelUpdate() { if (textComponent != null) textComponent.text = m_Text; }
    }

    public partial class TMP_Dropdown : Selectable
    {
        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }
        public partial class OptionData { public string text; public Sprite image; public OptionData() { } public OptionData(string text) { this.text = text; } }
        public System.Collections.Generic.List<OptionData> options = new System.Collections.Generic.List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        int v;
        /// <summary>
        /// This stub neither clamps the value to the option range nor refreshes the caption, unlike
        /// TMP.
        /// </summary>
        public int value { get => v; set { if (v == value) return; v = value; onValueChanged.Invoke(value); } }
        public void ClearOptions() => options.Clear();
        public void AddOptions(System.Collections.Generic.List<string> opts) { foreach (var o in opts) options.Add(new OptionData(o)); }
        public void RefreshShownValue() { }
    }

    public static partial class TMP_Settings
    {
        /// <summary>
        /// This stub always returns null, unlike TMP, which returns the default font asset set in
        /// TMP Settings.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }
}

namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }
}
