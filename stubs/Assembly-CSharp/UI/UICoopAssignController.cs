// Stand-in for the game's controller-assignment menu (which pad plays which player): only the members the plug-ins use.
using System.Collections.Generic;
using Rewired;
using UnityEngine;

namespace Lamb.UI;

public class UICoopAssignController : UIMenuBase
{
    public static int[] displayedConnectedGamepadsPreviousSelection;
    private static int keyboardInputOptionPreviousSelection = -1;

    public CoopAssignInputOption[] displayedConnectedGamepads;
    public CoopAssignInputOption keyboardInputOption;
    public RectTransform GamepadContentContainer;
    public MMButton spawnButton;
    public bool mouseToggleDisabled;
    private float preventSpawnBufferTime;
    private bool confirmLock;

    // One keyboard row and one row per connected gamepad.
    private void Awake()
    {
        if (GamepadContentContainer == null)
        {
            GameObject content = new GameObject("GamepadContent", typeof(RectTransform));
            content.transform.SetParent(transform, false);
            GamepadContentContainer = (RectTransform)content.transform;
        }
        if (keyboardInputOption == null)
            keyboardInputOption = CreateOption("Keyboard", transform);
        if (displayedConnectedGamepads == null)
        {
            int count = new List<Joystick>(ReInput.controllers.Joysticks).Count;
            displayedConnectedGamepads = new CoopAssignInputOption[count];
            for (int i = 0; i < count; i++)
                displayedConnectedGamepads[i] = CreateOption("Gamepad " + (i + 1), GamepadContentContainer);
        }
        if (spawnButton == null)
        {
            GameObject button = new GameObject("SpawnButton", typeof(RectTransform));
            button.transform.SetParent(transform, false);
            spawnButton = button.AddComponent<MMButton>();
            spawnButton.onClick.AddListener(ConfirmSpawnButtonPress);
            button.SetActive(false);
        }
    }

    private static CoopAssignInputOption CreateOption(string name, Transform parent)
    {
        GameObject row = new GameObject(name, typeof(RectTransform));
        row.transform.SetParent(parent, false);
        return row.AddComponent<CoopAssignInputOption>();
    }

    private void OnEnable()
    {
        confirmLock = false;
    }

    protected override void OnShowStarted()
    {
        preventSpawnBufferTime = Time.realtimeSinceStartup;
        int[] previous = displayedConnectedGamepadsPreviousSelection;
        for (int i = 0; i < displayedConnectedGamepads.Length; i++)
        {
            int value = previous != null && i < previous.Length ? previous[i] : 0;
            displayedConnectedGamepads[i].SetSelection(value, true);
        }
        keyboardInputOption.SetSelection(keyboardInputOptionPreviousSelection, true);
    }

    private void Update()
    {
        UpdateDisplayedConnectedGamepads();
    }

    private void UpdateDisplayedConnectedGamepads()
    {
        List<Joystick> joysticks = new List<Joystick>(ReInput.controllers.Joysticks);
        if (joysticks.Count == 0)
        {
            Hide(false);
            return;
        }
        keyboardInputOption.gameObject.SetActive(true);
        keyboardInputOption.SetpadNumDisplay(-1);
        for (int i = 0; i < displayedConnectedGamepads.Length; i++)
        {
            bool connected = i < joysticks.Count;
            displayedConnectedGamepads[i].gameObject.SetActive(connected);
            if (connected)
                displayedConnectedGamepads[i].SetpadNumDisplay(i + 1);
        }
        CheckInputsForSpawnButton();
    }

    // The spawn button shows while any input sits on a new player's side.
    private void CheckInputsForSpawnButton()
    {
        bool anyNewPlayer = keyboardInputOption.gameObject.activeSelf && keyboardInputOption.selection == 1;
        foreach (CoopAssignInputOption option in displayedConnectedGamepads)
        {
            if (option != null && option.gameObject.activeSelf && option.selection == 1)
                anyNewPlayer = true;
        }
        spawnButton.gameObject.SetActive(anyNewPlayer);
    }

    public void ConfirmSpawnButtonPress()
    {
        if (Time.realtimeSinceStartup < preventSpawnBufferTime || confirmLock)
            return;
        confirmLock = true;
        displayedConnectedGamepadsPreviousSelection = new int[displayedConnectedGamepads.Length];
        for (int i = 0; i < displayedConnectedGamepads.Length; i++)
            displayedConnectedGamepadsPreviousSelection[i] = displayedConnectedGamepads[i].selection;
        keyboardInputOptionPreviousSelection = keyboardInputOption.selection;
        Hide(false);
    }

    // Every joystick and the keyboard go back to the first player.
    public static void SetInputForSoloPlay()
    {
        Player main = ReInput.players.GetPlayer(0);
        for (int i = 1; i < ReInput.players.playerCount; i++)
        {
            Player other = ReInput.players.GetPlayer(i);
            foreach (Joystick joystick in new List<Joystick>(other.controllers.Joysticks))
                other.controllers.RemoveController(joystick);
            other.controllers.hasKeyboard = false;
        }
        foreach (Joystick joystick in ReInput.controllers.Joysticks)
        {
            if (!main.controllers.ContainsController(joystick))
                main.controllers.AddController(joystick, true);
        }
        main.controllers.hasKeyboard = true;
    }
}
