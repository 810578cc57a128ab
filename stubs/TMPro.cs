// Stands in for TextMeshPro as the game ships it (Il2CppTMPro): world-space text and UI labels
// that keep their text and settings.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        private RectTransform _rect;
        public RectTransform rectTransform => _rect ??= new RectTransform();

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // With auto-sizing on, this only clamps fontSize into fontSizeMin..fontSizeMax,
            // whereas TextMeshPro fits the size to the text and its rect.
            if (enableAutoSizing) fontSize = Mathf.Clamp(fontSize, fontSizeMin, fontSizeMax);
        }
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}
