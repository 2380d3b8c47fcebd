// Stand-in for the DOTween library the game ships (DG.Tweening): tweens that move a value to its end value over
// their duration, advanced once a frame by a hidden runner object.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening;

public enum Ease { Linear, OutBack }

public class Tween
{
    internal object target;
    internal float duration;
    internal float elapsed;
    internal Ease ease;
    internal bool independentUpdate;
    internal Action<float> apply;

    internal Tween(object target, float duration, Action<float> apply)
    {
        this.target = target;
        this.duration = duration;
        this.apply = apply;
    }

    // Moves the tween on by the frame's time; returns true when it has reached its end value.
    internal bool Advance()
    {
        if (target is UnityEngine.Object o && !o)
            return true;
        elapsed += independentUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
        float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
        apply(Evaluate(t));
        return t >= 1f;
    }

    private float Evaluate(float t)
    {
        if (ease != Ease.OutBack)
            return t;
        // Overshoots past the end value a little and settles back on it.
        const float c1 = 1.70158f;
        const float c3 = c1 + 1f;
        float u = t - 1f;
        return 1f + c3 * u * u * u + c1 * u * u;
    }
}

public static class DOTween
{
    internal static readonly List<Tween> running = new List<Tween>();
    private static TweenRunner _runner;

    public static Tween To(Func<Color> getter, Action<Color> setter, Color endValue, float duration)
    {
        Color start = getter();
        return Start(new Tween(null, duration, t => setter(Color.Lerp(start, endValue, t))));
    }

    // Stops every running tween made for this target; returns how many were stopped.
    public static int Kill(object targetOrId)
    {
        return running.RemoveAll(tween => tween.target != null && tween.target.Equals(targetOrId));
    }

    internal static Tween Start(Tween tween)
    {
        if (_runner == null)
        {
            var go = new GameObject("[DOTween]");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<TweenRunner>();
        }
        running.Add(tween);
        return tween;
    }
}

internal class TweenRunner : MonoBehaviour
{
    private void Update()
    {
        foreach (Tween tween in DOTween.running.ToArray())
        {
            if (DOTween.running.Contains(tween) && tween.Advance())
                DOTween.running.Remove(tween);
        }
    }
}

public static class ShortcutExtensions
{
    public static Tween DOScale(this Transform target, Vector3 endValue, float duration)
    {
        Vector3 start = target.localScale;
        return DOTween.Start(new Tween(target, duration, t => target.localScale = Vector3.LerpUnclamped(start, endValue, t)));
    }
}

public static class TweenSettingsExtensions
{
    public static T SetEase<T>(this T t, Ease ease) where T : Tween
    {
        t.ease = ease;
        return t;
    }

    public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
    {
        t.independentUpdate = isIndependentUpdate;
        return t;
    }

    public static T SetTarget<T>(this T t, object target) where T : Tween
    {
        t.target = target;
        return t;
    }
}
