// Stand-in for the engine's player loop and runtime services: the frame loop with a fixed time step, coroutines
// and their yield instructions, Time, Input (keys pressed by the host or a test), Debug, PlayerPrefs, Screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

// Drives the engine: each Step is one frame (Start, Update, coroutines, LateUpdate, end of frame, destruction).
public static class FrameLoop
{
    /// <summary>
    /// Every frame advances all clocks by exactly this step, realtimeSinceStartup included. In
    /// Unity, frame length and real time follow the wall clock.
    /// </summary>
    public const float FrameTime = 1f / 60f;
    internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
    internal static readonly List<Object> pendingDestroy = new List<Object>();
    internal static readonly List<(Object obj, float at)> timedDestroy = new List<(Object, float)>();

    public static void Step()
    {
        Time.frameCount++;
        Time.unscaledDeltaTime = FrameTime;
        Time.deltaTime = FrameTime * Time.timeScale;
        Time.unscaledTime += FrameTime;
        Time.realtimeSinceStartup += FrameTime;
        Time.time += Time.deltaTime;

        MonoBehaviour[] behaviours = Live();
        foreach (MonoBehaviour mb in behaviours)
        {
            if (!mb || mb.started || !mb.isActiveAndEnabled) continue;
            mb.started = true;
            Lifecycle.Send(mb, "Start");
        }
        foreach (MonoBehaviour mb in Live()) if (mb && mb.started && mb.isActiveAndEnabled) Lifecycle.Send(mb, "Update");
        RunCoroutines(false);
        foreach (MonoBehaviour mb in Live()) if (mb && mb.started && mb.isActiveAndEnabled) Lifecycle.Send(mb, "LateUpdate");
        RunCoroutines(true);
        foreach (var (obj, at) in timedDestroy.ToArray())
            if (at <= Time.time) { timedDestroy.Remove((obj, at)); pendingDestroy.Add(obj); }
        // What OnDisable/OnDestroy destroy in turn goes at the end of the next frame.
        Object[] due = pendingDestroy.ToArray();
        pendingDestroy.Clear();
        foreach (Object obj in due) Object.DestroyNow(obj);
        Input.EndFrame();
    }

    // Runs frames for the given game-independent (unscaled) time.
    public static void Run(float seconds)
    {
        int frames = Mathf.CeilToInt(seconds / FrameTime - 1e-3f);
        for (int i = 0; i < frames; i++) Step();
    }

    // Presses a key for the next frame (GetKeyDown and GetKey are true during it).
    public static void PressKey(KeyCode key) => Input.Press(key);

    // Destroys every object of the scene (keepPersistent leaves DontDestroyOnLoad objects) and their coroutines.
    public static void ClearScene(bool keepPersistent)
    {
        foreach (GameObject go in GameObject.all.ToArray())
            if (go && go.transform.parent == null && !(keepPersistent && go.dontDestroyOnLoad)) Object.DestroyNow(go);
        foreach (Coroutine co in coroutines.ToArray()) if (!co.owner) co.Stop();
        coroutines.RemoveAll(c => !c.owner);
        pendingDestroy.Clear();
        timedDestroy.Clear();
        // Loading a scene resets timeScale to 1 in this stub, unlike Unity, which keeps
        // Time.timeScale across scene loads.
        Time.timeScale = 1f;
    }

    private static MonoBehaviour[] Live() =>
        GameObject.all.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();

    private static void RunCoroutines(bool endOfFrame)
    {
        foreach (Coroutine co in coroutines.ToArray())
        {
            if (co.done || !co.owner || !co.owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
            if (co.WaitsForEndOfFrame == endOfFrame) co.Step();
        }
        coroutines.RemoveAll(c => c.done);
    }
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour owner;
    private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
    private object _wait;
    private float _waitUntil;
    internal bool done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; _stack.Push(routine); }
    internal bool WaitsForEndOfFrame => _wait is WaitForEndOfFrame;

    // A coroutine stopped before its end (StopCoroutine, its object destroyed or inactive) disposes its
    // enumerators, so their finally blocks run.
    internal void Stop()
    {
        done = true;
        while (_stack.Count > 0)
        {
            try { (_stack.Pop() as IDisposable)?.Dispose(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal void Step()
    {
        if (done) return;
        if (!Ready()) return;
        _wait = null;
        while (_stack.Count > 0)
        {
            IEnumerator top = _stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); done = true; return; }
            if (done) return;
            if (!more) { _stack.Pop(); continue; }
            object yielded = top.Current;
            if (yielded is IEnumerator nested) { _stack.Push(nested); continue; }
            _wait = yielded;
            if (yielded is WaitForSeconds w) _waitUntil = Time.time + w.seconds;
            else if (yielded is WaitForSecondsRealtime r) _waitUntil = Time.realtimeSinceStartup + r.waitTime;
            return;
        }
        done = true;
    }

    private bool Ready()
    {
        switch (_wait)
        {
            case null: return true;
            case WaitForSeconds _: return Time.time >= _waitUntil - 1e-5f;
            case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= _waitUntil - 1e-5f;
            case Coroutine other: return other.done;
            case CustomYieldInstruction custom: return !custom.keepWaiting;
            default: return true;
        }
    }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public void Reset() { }
}
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    public float waitTime { get; set; }
    private readonly float _until;
    public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.realtimeSinceStartup + time; }
    public override bool keepWaiting => Time.realtimeSinceStartup < _until - 1e-5f;
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; } = FrameLoop.FrameTime;
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; } = FrameLoop.FrameTime;
    public static float realtimeSinceStartup { get; internal set; }
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; internal set; }
}

public static class Input
{
    private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
    internal static void Press(KeyCode key) { Down.Add(key); Pressed.Add(key); }
    internal static void EndFrame() { Down.Clear(); Pressed.Clear(); }
    /// <summary>
    /// Only keys the host pressed through FrameLoop.PressKey count, and only for the frame that
    /// follows; Unity reads the real keyboard and mouse.
    /// </summary>
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    /// <summary>
    /// A mouse button reads as down only when Mouse0 plus the button number was pressed through
    /// PressKey, not from any real mouse as in Unity.
    /// </summary>
    public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    Mouse0 = 323, Mouse1, Mouse2,
}

public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Debug
{
    // Every message in order, for the host and tests to read.
    public static readonly List<string> Lines = new List<string>();
    private static void Write(LogType type, object message)
    {
        string line = "[Unity " + type + "] " + message;
        Lines.Add(line);
        Console.WriteLine(line);
    }
    public static void Log(object message) => Write(LogType.Log, message);
    /// <summary>
    /// The context object is ignored in this stub; in Unity it ties the message to that object in
    /// the editor console.
    /// </summary>
    public static void Log(object message, Object context) => Write(LogType.Log, message);
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogError(object message, Object context) => Write(LogType.Error, message);
    public static void LogException(Exception exception) => Write(LogType.Exception, exception);
}

// Keeps its values in memory and in a plain text file (key, kind, value per line) in the current directory.
public static class PlayerPrefs
{
    /// <summary>
    /// Values reach this text file only when Save is called; Unity keeps PlayerPrefs in
    /// platform-specific storage and also saves them when the application quits.
    /// </summary>
    public static string FilePath = "PlayerPrefs.txt";
    private static Dictionary<string, object> _values;
    private static Dictionary<string, object> Values
    {
        get
        {
            if (_values != null) return _values;
            _values = new Dictionary<string, object>();
            if (!File.Exists(FilePath)) return _values;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split('\t');
                if (parts.Length < 3) continue;
                _values[parts[0]] = parts[1] == "i" ? int.Parse(parts[2], CultureInfo.InvariantCulture) : (object)parts[2];
            }
            return _values;
        }
    }
    public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
    public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    public static void SetInt(string key, int value) => Values[key] = value;
    public static void SetString(string key, string value) => Values[key] = value;
    public static void DeleteKey(string key) => Values.Remove(key);
    public static void Save() =>
        File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "\t" + (kv.Value is int ? "i" : "s") + "\t" +
            Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));
}

public static class Screen
{
    /// <summary>
    /// Width and height are fixed at 1920 by 1080 in this stub, whereas Unity returns the current
    /// window or display size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}
