// Stand-in for the engine's UnityEngine.Events: UnityEvent and UnityAction (listeners added by code, run by Invoke).
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

public class UnityEvent
{
    private readonly List<UnityAction> _listeners = new List<UnityAction>();

    public void AddListener(UnityAction call) => _listeners.Add(call);

    public void Invoke()
    {
        foreach (UnityAction call in _listeners.ToArray())
            call();
    }
}
