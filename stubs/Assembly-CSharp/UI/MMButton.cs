// Stand-in for the game's MMButton (a menu button with extra selection and navigation callbacks): only the members the plug-ins use.
using System;
using UnityEngine.UI;

public class MMButton : Button
{
    public Action OnSelected;
    public Action OnDeselected;
    public Action OnConfirmDenied;
    public Action OnPointerEntered;
    public Action OnPointerExited;
    public Action OnTryNavigateLeft;
    public Action OnTryNavigateRight;

    public bool Interactable
    {
        get => interactable;
        set => interactable = value;
    }
}
