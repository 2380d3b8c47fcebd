// Stand-in for the game's MMTools.MMTransition (the screen fade around room and scene changes): only the members the plug-ins use.
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMTools;

public class MMTransition : MonoBehaviour
{
    public enum TransitionType
    {
        ChangeRoom,
        ChangeScene
    }

    public enum Effect
    {
        BlackFade
    }

    public static bool IsPlaying;
    private static MMTransition mmTransition;
    private bool resume;

    // Fades out, loads sceneToLoad (if any) and calls callback at full black, fades back in, then calls onComplete; played over game time.
    public static void Play(TransitionType transitionType, Effect effect, string sceneToLoad, float duration, string text,
        Action callback, Action onComplete)
    {
        if (mmTransition == null)
        {
            mmTransition = new GameObject("MMTransition").AddComponent<MMTransition>();
            DontDestroyOnLoad(mmTransition.gameObject);
        }
        mmTransition.StopAllCoroutines();
        mmTransition.resume = false;
        IsPlaying = true;
        mmTransition.StartCoroutine(mmTransition.ChangeRoomRoutine(sceneToLoad, duration, callback, onComplete));
    }

    // A transition past its full black fades back in at once; a fade to black still running goes on as it was.
    public static void ResumePlay()
    {
        if (mmTransition != null)
            mmTransition.resume = true;
    }

    public static void ForceStopMMTransition()
    {
        if (mmTransition != null)
            mmTransition.StopAllCoroutines();
        IsPlaying = false;
    }

    private IEnumerator ChangeRoomRoutine(string sceneToLoad, float duration, Action callback, Action onComplete)
    {
        for (float t = 0f; t < duration / 2f; t += Time.deltaTime)
            yield return null;
        if (!string.IsNullOrEmpty(sceneToLoad))
            SceneManager.LoadScene(sceneToLoad);
        callback?.Invoke();
        for (float t = 0f; t < duration / 2f && !resume; t += Time.deltaTime)
            yield return null;
        IsPlaying = false;
        resume = false;
        onComplete?.Invoke();
    }
}
