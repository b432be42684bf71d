// Stand-in for TextMesh Pro (TMPro): text components that hold their text and look.
using UnityEngine;

namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    /// <summary>
    /// Only two alignments are declared here; TextMesh Pro's enum has many more.
    /// </summary>
    public enum TextAlignmentOptions
    {
        Left,
        Right,
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
