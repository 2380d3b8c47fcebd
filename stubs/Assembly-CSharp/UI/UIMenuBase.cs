// Stand-in for the game's UIMenuBase (base of every menu): only the members the plug-ins use.
using System;
using UnityEngine;

namespace Lamb.UI;

public class UIMenuBase : MonoBehaviour
{
    private bool _shown;

    public event Action OnHide;
    public event Action OnHidden;

    public void Show(bool immediate = false)
    {
        _shown = true;
        gameObject.SetActive(true);
        OnShowStarted();
        OnShowCompleted();
    }

    public void Hide(bool immediate = false)
    {
        if (!_shown)
            return;
        _shown = false;
        OnHide?.Invoke();
        gameObject.SetActive(false);
        OnHidden?.Invoke();
    }

    public virtual void OnCancelButtonInput()
    {
        Hide(false);
    }

    protected virtual void OnShowStarted()
    {
    }

    protected virtual void OnShowCompleted()
    {
    }
}
