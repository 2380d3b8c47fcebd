// Stand-in for the TextMeshPro library the game ships: a UI text component and a text entry box that hold what
// is set on them.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public class TextMeshProUGUI : Graphic
{
    public string text { get; set; } = string.Empty;
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public float fontSize { get; set; }
    public float fontSizeMin { get; set; }
    public bool enableAutoSizing { get; set; }
    public bool enableWordWrapping { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public Color outlineColor { get; set; }
    public float outlineWidth { get; set; }
}

// A text entry box; its `text` property is read by name.
public class TMP_InputField : Selectable
{
    public string text { get; set; } = string.Empty;
}

public class TMP_FontAsset : Object
{
}

public static class TMP_Settings
{
    public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "Default Font Asset" };
}

public enum FontStyles { Normal, Bold }

public enum TextAlignmentOptions { TopLeft, Left, Center, Right }
