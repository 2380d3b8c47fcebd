/*
 * Adds a difficulty selector to the pause menu and stores the chosen mode, from 0 to 3, in
 * PlayerPrefs. Attach reads the menu's private co-op button by reflection, clones it just below
 * the original, strips its callbacks and adds an EightPlayerDifficultyButton. That component steps
 * the mode forward on click, or either way with the horizontal UI axis while selected. It rewrites
 * its label every frame. GetMode and SetMode clamp to 0..3, and GetModeName turns a mode into the
 * text the label and logs show.
 */
using System.Reflection;
using I2.Loc;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using HarmonyLib;
using MMTools;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

internal static class EightPlayerDifficultyMenu
{
    /// <summary>
    /// The default of 1 in GetMode means a missing key reads as NORMAL.
    /// </summary>
    internal const string PlayerPrefsKey = "COTLMP.8PDifficulty";

    /// <summary>
    /// AccessTools.Field gives null if the private field is not found, so Attach returns early and
    /// FindClonedLabel uses its fallback.
    /// </summary>
    private static readonly FieldInfo CoopButtonField = AccessTools.Field(typeof(UIPauseMenuController), "_coopButton");
    private static readonly FieldInfo CoopButtonTextField = AccessTools.Field(typeof(UIPauseMenuController), "_coopButtonText");

    public static void Attach(UIPauseMenuController pauseMenu)
    {
        // Looking for the selector anywhere under the menu stops a second button being added when
        // the same pause menu is attached more than once, wherever the co-op button sits.
        if (pauseMenu == null ||
            CoopButtonField == null ||
            pauseMenu.GetComponentInChildren<EightPlayerDifficultyButton>(true) != null)
        {
            return;
        }

        var originalButton = CoopButtonField.GetValue(pauseMenu) as MMButton;
        if (originalButton == null || originalButton.transform.parent == null)
        {
            Plugin.Log.LogWarning("[8PDifficulty] Pause menu button template was unavailable");
            return;
        }

        try
        {
            var clone = Object.Instantiate(originalButton.gameObject, originalButton.transform.parent);
            clone.name = "COTLMP 8P Difficulty Button";
            // The sibling index puts the clone directly after the co-op button in the parent
            // layout.
            clone.transform.SetSiblingIndex(originalButton.transform.GetSiblingIndex() + 1);

            var button = clone.GetComponent<MMButton>();
            if (button == null)
            {
                Object.Destroy(clone);
                return;
            }

            // A new click event and cleared callbacks leave the clone with only the handlers that
            // Initialise adds next.
            button.onClick = new Button.ButtonClickedEvent();
            button.OnSelected = null;
            button.OnDeselected = null;
            button.OnConfirmDenied = null;
            button.OnPointerEntered = null;
            button.OnPointerExited = null;
            button.OnTryNavigateLeft = null;
            button.OnTryNavigateRight = null;

            var label = FindClonedLabel(pauseMenu, clone);
            var component = clone.AddComponent<EightPlayerDifficultyButton>();
            component.Initialise(button, label);

            var layout = clone.transform.parent as RectTransform;
            if (layout != null)
            {
                // Forcing the rebuild positions the inserted button at once, so it does not wait
                // for the next layout pass.
                LayoutRebuilder.ForceRebuildLayoutImmediate(layout);
            }

            Plugin.Log.LogInfo($"[8PDifficulty] Added pause-menu selector: {GetModeName(GetMode())}");
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogWarning($"[8PDifficulty] Could not add pause-menu selector: {exception.Message}");
        }
    }

    /// <summary>
    /// Picks the text in the clone whose GameObject name matches the original co-op label. If
    /// nothing matches, it takes the first text found, and with no text at all it returns null,
    /// which RefreshLabel tolerates.
    /// </summary>
    private static TextMeshProUGUI FindClonedLabel(UIPauseMenuController pauseMenu, GameObject clone)
    {
        var original = CoopButtonTextField != null
            ? CoopButtonTextField.GetValue(pauseMenu) as TextMeshProUGUI
            : null;
        var candidates = clone.GetComponentsInChildren<TextMeshProUGUI>(true);

        if (original != null)
        {
            foreach (var candidate in candidates)
            {
                if (candidate != null && candidate.gameObject.name == original.gameObject.name)
                {
                    return candidate;
                }
            }
        }

        return candidates.Length > 0 ? candidates[0] : null;
    }

    internal static int GetMode()
    {
        // Stored values outside the range are clamped, so a stored 7 reads as 3 (EXTREME).
        return Mathf.Clamp(PlayerPrefs.GetInt(PlayerPrefsKey, 1), 0, 3);
    }

    internal static void SetMode(int mode)
    {
        PlayerPrefs.SetInt(PlayerPrefsKey, Mathf.Clamp(mode, 0, 3));
        PlayerPrefs.Save();
    }

    internal static string GetModeName(int mode)
    {
        switch (Mathf.Clamp(mode, 0, 3))
        {
            case 0: return "EASY";
            case 2: return "HARD";
            case 3: return "EXTREME";
            default: return "NORMAL";
        }
    }
}

internal sealed class EightPlayerDifficultyButton : MonoBehaviour
{
    private MMButton _button;
    private TextMeshProUGUI _label;
    private bool _selected;
    /// <summary>
    /// Edge trigger for the axis: it is cleared after a step and set again only when the axis
    /// returns near centre or the button is deselected.
    /// </summary>
    private bool _axisReady = true;

    public void Initialise(MMButton button, TextMeshProUGUI label)
    {
        _button = button;
        _label = label;
        // A click always steps forward, wrapping from EXTREME back to EASY.
        _button.onClick.AddListener(() => ChangeMode(1));
        _button.OnSelected += () => _selected = true;
        _button.OnDeselected += () =>
        {
            _selected = false;
            _axisReady = true;
        };
        RefreshLabel();
    }

    private void Update()
    {
        RefreshLabel();
        if (!_selected)
        {
            return;
        }

        var navigator = MonoSingleton<src.UINavigator.UINavigatorNew>.Instance;
        var source = navigator != null ? navigator.AllowInputOnlyFromPlayer : null;
        var horizontal = InputManager.UI.GetHorizontalAxis(source);
        // Two thresholds give hysteresis. Below 0.2 re-arms, above 0.55 steps, and values between
        // do neither. So holding the stick at 0.9 changes the mode once, not every frame.
        if (Mathf.Abs(horizontal) < 0.2f)
        {
            _axisReady = true;
            return;
        }

        if (_axisReady && Mathf.Abs(horizontal) > 0.55f)
        {
            _axisReady = false;
            ChangeMode(horizontal > 0f ? 1 : -1);
        }
    }

    private void ChangeMode(int direction)
    {
        // Adding 4 keeps the sum non-negative before the modulo. Mode 0 with -1 gives (0 - 1 + 4)
        // % 4 = 3, and mode 3 with +1 gives 0.
        var nextMode = (EightPlayerDifficultyMenu.GetMode() + direction + 4) % 4;
        EightPlayerDifficultyMenu.SetMode(nextMode);
        RefreshLabel();
        UIManager.PlayAudio("event:/ui/change_selection");
        Plugin.Log.LogInfo($"[8PDifficulty] Changed to {EightPlayerDifficultyMenu.GetModeName(nextMode)}");
    }

    private void RefreshLabel()
    {
        if (_label != null)
        {
            _label.text = $"8P DIFFICULTY: {EightPlayerDifficultyMenu.GetModeName(EightPlayerDifficultyMenu.GetMode())}";
            _label.enableAutoSizing = true;
            _label.fontSizeMin = 15f;
        }
    }
}
