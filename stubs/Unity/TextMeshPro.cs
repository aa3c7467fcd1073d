// Stand-in for TextMeshPro (namespace TMPro): TMP_Text / TextMeshProUGUI keep their text, font,
// size, style, alignment, wrapping and color; nothing is drawn. Preferred sizes are an estimate:
// every character advances half the font size (plus the character spacing, in hundredths of an
// em), a line is 1.2 font sizes high (plus the line spacing, in hundredths of an em), rich-text
// tags take no room, and wrapping breaks greedily at spaces (a word longer than a line breaks
// anywhere). A font asset has the characters it was given.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Center = 514,
        MidlineLeft = 4097, MidlineRight = 4100,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0 }

    /// <summary>A TextMeshPro font: the characters its atlas holds.</summary>
    public partial class TMP_FontAsset : ScriptableObject
    {
        /// <summary>The unicode characters of the font (the host fills them in for the game's fonts).</summary>
        internal readonly HashSet<uint> characters = new();

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            characters.Contains(character);
    }

    public partial class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset _default;

        /// <summary>TextMeshPro's own default font, made once.</summary>
        public static TMP_FontAsset defaultFontAsset => _default != null ? _default : _default = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private bool m_isRichText = true;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private float m_characterSpacing;
        [SerializeField] private float m_lineSpacing;
        [SerializeField] private bool m_isRightToLeft;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public bool isRightToLeftText { get => m_isRightToLeft; set => m_isRightToLeft = value; }

        /// <summary>The alpha of the text's color.</summary>
        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>The height the text takes at the rect's width (estimated, see the top of the file).</summary>
        public float preferredHeight => GetPreferredValues(text, rectTransform.rect.width, 0f).y;

        /// <summary>The size the given text takes when wrapped at the given width (estimated, see the
        /// top of the file); the height is not a limit.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
            float advance = size * (0.5f + m_characterSpacing / 100f);
            float lineHeight = size * (1.2f + m_lineSpacing / 100f);
            if (string.IsNullOrEmpty(text) || advance <= 0f) return Vector2.zero;
            string plain = m_isRichText ? Regex.Replace(text, "<[^<>]*>", "") : text;
            bool wrap = m_TextWrappingMode != TextWrappingModes.NoWrap && width > 0f;
            int perLine = wrap ? Math.Max(1, (int)(width / advance)) : int.MaxValue;

            int lines = 0, widest = 0;
            foreach (string paragraph in plain.Replace("\r", "").Split('\n'))
            {
                int line = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int need = line == 0 ? word.Length : line + 1 + word.Length;
                    if (need <= perLine) { line = need; continue; }
                    if (line > 0) { widest = Math.Max(widest, line); lines++; }
                    line = word.Length;
                    while (line > perLine) { widest = perLine; lines++; line -= perLine; }
                }
                widest = Math.Max(widest, line);
                lines++;
            }
            return new Vector2(widest * advance, lines * lineHeight);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
