// Stand-in for the game's pause menu: only the members the plug-ins use (a co-op button with its label).
using TMPro;
using UnityEngine;

namespace Lamb.UI.PauseMenu;

public class UIPauseMenuController : UIMenuBase
{
    private MMButton _coopButton;
    private TextMeshProUGUI _coopButtonText;
    private bool DenyCoop;

    private void Awake()
    {
        if (_coopButton == null)
        {
            GameObject button = new GameObject("CoopButton", typeof(RectTransform));
            button.transform.SetParent(transform, false);
            _coopButton = button.AddComponent<MMButton>();
            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(button.transform, false);
            _coopButtonText = label.AddComponent<TextMeshProUGUI>();
        }
    }

    private void Start()
    {
        _coopButton.onClick.AddListener(OnCoopButtonPressed);
        RefreshCoopText();
    }

    private void OnCoopButtonPressed()
    {
        if (DenyCoop)
            return;
        Hide(true);
        if (CoopManager.CoopActive)
            CoopManager.RemovePlayerFromMenu();
        else
            CoopManager.AddPlayerFromMenu();
    }

    private void RefreshCoopText()
    {
        _coopButtonText.text = CoopManager.CoopActive ? "Remove Co-op Player" : "Add Co-op Player";
        _coopButton.Interactable = !DenyCoop;
    }
}
