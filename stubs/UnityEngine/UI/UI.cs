// Stand-in for the engine's UnityEngine.UI: graphics, images, buttons and canvas helpers that hold their values.
using UnityEngine.Events;

namespace UnityEngine.UI;

public class Graphic : MonoBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public class Image : Graphic
{
    public Sprite sprite { get; set; }
    public bool preserveAspect { get; set; }
}

public class RawImage : Graphic
{
}

public struct Navigation
{
    public Mode mode { get; set; }

    public enum Mode { None, Automatic }
}

public class Selectable : MonoBehaviour
{
    public bool interactable { get; set; } = true;
    public Graphic targetGraphic { get; set; }
    public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
}

public class Button : Selectable
{
    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

    public class ButtonClickedEvent : UnityEvent
    {
    }
}

public class CanvasScaler : MonoBehaviour
{
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; }
    public float matchWidthOrHeight { get; set; }

    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
}

public class GraphicRaycaster : MonoBehaviour
{
}

public static class LayoutRebuilder
{
    // No layout groups exist among the stand-ins, so there is nothing to arrange: children keep the positions set.
    public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
    {
    }
}
