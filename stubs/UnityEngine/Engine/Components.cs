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
public enum SpriteMeshType { FullRect, Tight }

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
    public TextureFormat format { get; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width; this.height = height; format = textureFormat;
        _pixels = new Color[width * height];
    }
    public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
    public void SetPixels32(Color32[] colors) => _pixels = colors.Select(c => (Color)c).ToArray();
    public Color[] GetPixels() => (Color[])_pixels.Clone();
    public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
    public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    public void Apply() { }
    public void Apply(bool updateMipmaps) { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; } = 100f;
    public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
        new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
        Create(texture, rect, pivot, pixelsPerUnit);
}

public class Shader : Object
{
    public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
    public Shader shader { get; set; }
    public Color color { get; set; } = Color.white;
    public Texture mainTexture { get; set; }
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; }
}

public class Renderer : Component
{
    private Material _material;
    public bool enabled { get; set; } = true;
    public bool isVisible => enabled && gameObject.activeInHierarchy;
    public int sortingOrder { get; set; }
    public string sortingLayerName { get; set; } = "Default";
    public Material material { get => _material ??= new Material((Shader)null); set => _material = value; }
    public Material sharedMaterial { get => material; set => material = value; }
    public Bounds bounds => new Bounds(transform.position, Vector3.one);
}

public class SpriteRenderer : Renderer
{
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
    public bool flipX { get; set; }
    public bool flipY { get; set; }
}

public class MeshRenderer : Renderer { }

public class LineRenderer : Renderer { }

public class Camera : Behaviour
{
    public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"))
        ?? Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    public bool orthographic { get; set; } = true;
    public float orthographicSize { get; set; } = 10f;
    public float fieldOfView { get; set; } = 60f;
    public float aspect => (float)Screen.width / Screen.height;
    public int pixelWidth => Screen.width;
    public int pixelHeight => Screen.height;
    public Color backgroundColor { get; set; }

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
    public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public bool overrideSorting { get; set; }
    public Camera worldCamera { get; set; }
    public float scaleFactor { get; set; } = 1f;
    public string sortingLayerName { get; set; } = "Default";
    public Canvas rootCanvas { get { Canvas top = this; foreach (Canvas c in GetComponentsInParent<Canvas>(true)) top = c; return top; } }
}

public class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
}

public static class RectTransformUtility
{
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
        cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
    {
        worldPoint = cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f)) : (Vector3)screenPoint;
        return true;
    }
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world);
        localPoint = rect.InverseTransformPoint(world);
        return true;
    }
}

public class Collider2D : Behaviour
{
    public bool isTrigger { get; set; }
    public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
    public Bounds bounds => new Bounds(transform.position, Vector3.one);
    public Vector2 offset { get; set; }
}
public class BoxCollider2D : Collider2D { public Vector2 size { get; set; } = Vector2.one; }
public class CircleCollider2D : Collider2D { public float radius { get; set; } = 0.5f; }

public enum RigidbodyType2D { Dynamic, Kinematic, Static }

public class Rigidbody2D : Component
{
    public Vector2 velocity { get; set; }
    public float angularVelocity { get; set; }
    public bool simulated { get; set; } = true;
    public bool isKinematic { get; set; }
    public RigidbodyType2D bodyType { get; set; }
    public Vector2 position { get => transform.position; set => transform.position = value; }
    public void MovePosition(Vector2 position) => transform.position = position;
}

public class ParticleSystem : Component
{
    public bool isPlaying { get; private set; }
    public int particleCount { get; private set; }
    public void Play() { isPlaying = true; }
    public void Stop() { isPlaying = false; }
    public void Clear() { particleCount = 0; }
    public void Clear(bool withChildren)
    {
        Clear();
        if (withChildren) foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true)) if (child != this) child.Clear();
    }
}
