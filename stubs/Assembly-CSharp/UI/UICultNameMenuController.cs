// Stand-in for the game's cult-name menu (the player types the cult's name and confirms it): only the members the plug-ins use.
using TMPro;
using UnityEngine;

namespace Lamb.UI;

public class UICultNameMenuController : UIMenuBase
{
    private TMP_InputField _nameInputField;
    private string _confirmedName;

    private void Awake()
    {
        if (_nameInputField == null)
        {
            GameObject input = new GameObject("NameInputField", typeof(RectTransform));
            input.transform.SetParent(transform, false);
            _nameInputField = input.AddComponent<TMP_InputField>();
            _nameInputField.interactable = false;
        }
    }

    protected override void OnShowCompleted()
    {
        _nameInputField.interactable = true;
    }

    private void OnConfirmButtonClicked()
    {
        if (string.IsNullOrWhiteSpace(_nameInputField.text))
            return;
        _confirmedName = _nameInputField.text.Trim();
        Hide(false);
    }
}
