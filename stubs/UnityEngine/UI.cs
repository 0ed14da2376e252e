// Stand-in for Unity's UI and TextMesh Pro components (UnityEngine.UI.dll and Unity.TextMeshPro.dll can't be had here).
// Nothing is drawn: the components keep what they are given.
namespace UnityEngine.UI
{
    public class LayoutElement : MonoBehaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }
}
