// Stand-in for the engine's built-in components and assets: textures, sprites, materials, camera, renderers,
// canvas, 2D physics bodies and colliders, particle systems. They hold their values; the camera maps world to
// viewport for an orthographic view.
using System;
using System.Linq;

namespace UnityEngine;

public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public class Texture : Object
{
    public virtual int width { get; protected set; }
    public virtual int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    private Color[] _pixels;
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width; this.height = height;
        _pixels = new Color[width * height];
    }
    /// <summary>
    /// Any array length is taken here. Unity throws when the array is smaller than width times
    /// height.
    /// </summary>
    public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
    public Color[] GetPixels() => (Color[])_pixels.Clone();
    public void Apply() { }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
        new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
}

public class Material : Object { }

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public int sortingOrder { get; set; }
    public Material sharedMaterial { get; set; } = new Material();
}

public class SpriteRenderer : Renderer
{
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
}

public class MeshRenderer : Renderer { }

public class LineRenderer : Renderer { }

public class Camera : Behaviour
{
    /// <summary>
    /// When no enabled camera is tagged MainCamera, this falls back to any enabled camera. Unity
    /// returns null in that case.
    /// </summary>
    public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"))
        ?? Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    public float orthographicSize { get; set; } = 10f;
    public float aspect => (float)Screen.width / Screen.height;
    public int pixelWidth => Screen.width;
    public int pixelHeight => Screen.height;

    /// <summary>
    /// The camera is treated as orthographic and unrotated, unlike Unity, which applies the
    /// camera's rotation and projection.
    /// </summary>
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        Vector3 c = transform.position;
        return new Vector3((position.x - c.x) / (2f * orthographicSize * aspect) + 0.5f,
            (position.y - c.y) / (2f * orthographicSize) + 0.5f, position.z - c.z);
    }
    public Vector3 ViewportToWorldPoint(Vector3 position)
    {
        Vector3 c = transform.position;
        return new Vector3(c.x + (position.x - 0.5f) * 2f * orthographicSize * aspect, c.y + (position.y - 0.5f) * 2f * orthographicSize, c.z + position.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 v = WorldToViewportPoint(position);
        return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
    }
    public Vector3 ScreenToWorldPoint(Vector3 position) =>
        ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public Camera worldCamera { get; set; }
}

public static class RectTransformUtility
{
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
        cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    /// <summary>
    /// The rectangle is ignored and the method always returns true. Unity intersects the rect's
    /// plane and returns false on a miss.
    /// </summary>
    public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
    {
        worldPoint = cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f)) : (Vector3)screenPoint;
        return true;
    }
}

public class Collider2D : Behaviour { }

public class Rigidbody2D : Component
{
    public Vector2 velocity { get; set; }
    public float angularVelocity { get; set; }
}

public class ParticleSystem : Component
{
    public int particleCount { get; private set; }
    /// <summary>
    /// Clear() clears only this system, while Unity's Clear() includes children by default. No
    /// particles are ever emitted here, so particleCount stays 0.
    /// </summary>
    public void Clear() { particleCount = 0; }
    public void Clear(bool withChildren)
    {
        Clear();
        if (withChildren) foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true)) if (child != this) child.Clear();
    }
}
