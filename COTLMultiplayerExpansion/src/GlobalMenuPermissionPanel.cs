/*
 * Keeps a per-player on/off flag that decides whether non-lamb players may open global menus. It
 * also adds a panel to the co-op assignment menu for changing those flags. The flags live in one
 * static array, loaded lazily from PlayerPrefs and shared by every panel and by CanOpenGlobalMenu.
 * Attach adds the component once, and Start builds the panel: a card with a button per slot in two
 * columns, plus a static help block. A click or F2-F8 while the panel is visible toggles a slot,
 * saves it and redraws the labels.
 */
using Lamb.UI;
using Lamb.UI.PauseMenu;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

internal sealed class GlobalMenuPermissionPanel : MonoBehaviour
{
    /// <summary>
    /// The slot number is appended 1-based, so slot 1 is stored under the prefix plus "2".
    /// </summary>
    private const string PlayerPrefsPrefix = "COTLMP8P.GlobalMenuAccess.P";
    /// <summary>
    /// Indexed by zero-based slot. Slot 0 is forced on by EnsureLoaded and can never be toggled.
    /// </summary>
    private static readonly bool[] Allowed = new bool[Plugin.MAX_PLAYERS];
    private static bool _loaded;
    private readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[Plugin.MAX_PLAYERS];
    private GameObject _panel;
    /// <summary>
    /// Earliest unscaled time at which the next "Blocked" message may be logged.
    /// </summary>
    private static float _nextBlockedLogAt;

    public static void Attach(UICoopAssignController menu)
    {
        // Loading runs before the null check, so flags are ready even when no menu is given.
        EnsureLoaded();
        if (menu == null || menu.gameObject == null)
        {
            return;
        }

        // The component check stops a second panel being added when the same menu is attached
        // again.
        if (menu.gameObject.GetComponent<GlobalMenuPermissionPanel>() == null)
        {
            menu.gameObject.AddComponent<GlobalMenuPermissionPanel>();
        }
    }

    public static bool CanOpenGlobalMenu(PlayerFarming player, string menuName)
    {
        EnsureLoaded();
        // A null player, the lamb, or an id of zero or below is never blocked.
        if (player == null || player.isLamb || player.playerID <= 0)
        {
            return true;
        }

        // Ids above 7 share slot 7's flag.
        var slot = Mathf.Clamp(player.playerID, 0, 7);
        if (Allowed[slot])
        {
            return true;
        }

        // Unscaled time keeps the one-second log throttle working while the game's time scale is
        // changed.
        if (Time.unscaledTime >= _nextBlockedLogAt)
        {
            _nextBlockedLogAt = Time.unscaledTime + 1f;
            Plugin.Log.LogInfo($"[GlobalMenus] Blocked {menuName} from P{slot + 1}; permission is OFF");
        }

        return false;
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        // A missing key reads as 0, so every slot except the first starts OFF.
        Allowed[0] = true;
        for (var slot = 1; slot < Plugin.MAX_PLAYERS; slot++)
        {
            Allowed[slot] = PlayerPrefs.GetInt(PlayerPrefsPrefix + (slot + 1), 0) == 1;
        }
    }

    private void Start()
    {
        CreatePanel();
    }

    private void Update()
    {
        // Hotkeys act only while the panel is visible in the hierarchy.
        if (_panel == null || !_panel.activeInHierarchy)
        {
            return;
        }

        for (var slot = 1; slot < Plugin.MAX_PLAYERS; slot++)
        {
            // KeyCode.F1 + slot maps slot 1 to F2, slot 2 to F3, and so on. Slot 0 has no key.
            if (Input.GetKeyDown(KeyCode.F1 + slot))
            {
                Toggle(slot);
            }
        }
    }

    private void CreatePanel()
    {
        if (_panel != null)
        {
            return;
        }

        var root = transform as RectTransform;
        if (root == null)
        {
            return;
        }

        // Borrows the font of existing menu text. If none is found, CreateLabel keeps the default
        // TextMeshPro font.
        var template = GetComponentInChildren<TextMeshProUGUI>(true);
        _panel = new GameObject("COTLMP Global Menu Permissions", typeof(RectTransform), typeof(Image));
        _panel.transform.SetParent(root, false);
        _panel.transform.SetAsLastSibling();

        var panelRect = _panel.GetComponent<RectTransform>();
        // Pinned to the top-right corner, 32 units in from the right and 72 down.
        panelRect.anchorMin = new Vector2(1f, 1f);
        panelRect.anchorMax = new Vector2(1f, 1f);
        panelRect.pivot = new Vector2(1f, 1f);
        panelRect.anchoredPosition = new Vector2(-32f, -72f);
        panelRect.sizeDelta = new Vector2(350f, 330f);
        var card = _panel.GetComponent<Image>();
        card.color = new Color(0.035f, 0.04f, 0.035f, 0.86f);
        // The card ignores raycasts, and only the slot buttons' own Images receive clicks.
        card.raycastTarget = false;

        CreateLabel(_panel.transform, template, "GLOBAL MENU ACCESS",
            new Vector2(0f, -9f), new Vector2(330f, 36f), 24f, TextAlignmentOptions.Center);
        CreateLabel(_panel.transform, template, "Pause + inventory  |  Click or F2-F8",
            new Vector2(0f, -38f), new Vector2(330f, 25f), 15f, TextAlignmentOptions.Center);

        for (var slot = 0; slot < Plugin.MAX_PLAYERS; slot++)
        {
            // Each listener needs its own copy, or every lambda would see the loop variable's
            // final value.
            var capturedSlot = slot;
            var column = slot % 2;
            var row = slot / 2;
            var button = new GameObject("P" + (slot + 1) + " Global Menu Permission", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(_panel.transform, false);
            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Rows are 43 units apart. Slot 5 is column 1, row 2, so x = 83 and y = -68 - 86 =
            // -154.
            rect.anchoredPosition = new Vector2(column == 0 ? -83f : 83f, -68f - row * 43f);
            rect.sizeDelta = new Vector2(154f, 34f);

            var image = button.GetComponent<Image>();
            image.color = slot == 0 ? new Color(0.45f, 0.16f, 0.12f, 0.92f) : new Color(0.13f, 0.14f, 0.13f, 0.92f);
            var unityButton = button.GetComponent<Button>();
            // Slot 0 is shown in its own colour, is not interactable and gets no listener.
            unityButton.interactable = slot != 0;
            if (slot != 0)
            {
                unityButton.onClick.AddListener(() => Toggle(capturedSlot));
            }

            // Position zero under a top-centre anchor places the 150x32 label inside the top of
            // the 154x34 button.
            _labels[slot] = CreateLabel(button.transform, template, string.Empty,
                Vector2.zero, new Vector2(150f, 32f), 18f, TextAlignmentOptions.Center);
        }

        CreateEmergencyHelp(_panel.transform, template);

        RefreshLabels();
        Plugin.Log.LogInfo("[GlobalMenus] Added P1-P8 permission panel to controller assignment menu");
    }

    /// <summary>
    /// Draws only a divider, an F10 badge and two text labels. No input is handled here.
    /// </summary>
    private static void CreateEmergencyHelp(Transform parent, TextMeshProUGUI fontTemplate)
    {
        var divider = new GameObject("Emergency Separator", typeof(RectTransform), typeof(Image));
        divider.transform.SetParent(parent, false);
        var dividerRect = divider.GetComponent<RectTransform>();
        dividerRect.anchorMin = new Vector2(0.5f, 1f);
        dividerRect.anchorMax = new Vector2(0.5f, 1f);
        dividerRect.pivot = new Vector2(0.5f, 1f);
        // Placed below the slot grid, near the bottom of the 330-unit card.
        dividerRect.anchoredPosition = new Vector2(0f, -245f);
        dividerRect.sizeDelta = new Vector2(318f, 2f);
        var dividerImage = divider.GetComponent<Image>();
        dividerImage.color = new Color(0.58f, 0.16f, 0.12f, 0.8f);
        dividerImage.raycastTarget = false;

        var f10 = new GameObject("F10 Emergency Badge", typeof(RectTransform), typeof(Image));
        f10.transform.SetParent(parent, false);
        var f10Rect = f10.GetComponent<RectTransform>();
        f10Rect.anchorMin = new Vector2(0.5f, 1f);
        f10Rect.anchorMax = new Vector2(0.5f, 1f);
        f10Rect.pivot = new Vector2(0.5f, 1f);
        f10Rect.anchoredPosition = new Vector2(-128f, -261f);
        f10Rect.sizeDelta = new Vector2(58f, 38f);
        var f10Image = f10.GetComponent<Image>();
        f10Image.color = new Color(0.48f, 0.12f, 0.09f, 0.96f);
        f10Image.raycastTarget = false;

        var f10Label = CreateLabel(f10.transform, fontTemplate, "F10", Vector2.zero,
            new Vector2(56f, 36f), 20f, TextAlignmentOptions.Center);
        f10Label.color = new Color(1f, 0.88f, 0.52f, 1f);

        // Its offset of 35 from centre puts this left-aligned heading to the right of the badge at
        // -128.
        CreateLabel(parent, fontTemplate, "EMERGENCY RECOVERY",
            new Vector2(35f, -257f), new Vector2(235f, 28f), 18f, TextAlignmentOptions.Left);

        var description = CreateLabel(parent, fontTemplate,
            "Closes stuck menus and restores players, camera and controls.",
            new Vector2(35f, -284f), new Vector2(235f, 39f), 12.5f,
            TextAlignmentOptions.TopLeft);
        description.fontStyle = FontStyles.Normal;
        description.color = new Color(0.78f, 0.78f, 0.73f, 1f);
        description.enableWordWrapping = true;
    }

    /// <summary>
    /// Every label is anchored top-centre, bold and white, and ignores raycasts, so clicks on a
    /// slot's text reach its button.
    /// </summary>
    private static TextMeshProUGUI CreateLabel(Transform parent, TextMeshProUGUI template, string value,
        Vector2 anchoredPosition, Vector2 size, float fontSize, TextAlignmentOptions alignment)
    {
        var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(parent, false);
        var rect = label.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = size;

        var text = label.GetComponent<TextMeshProUGUI>();
        if (template != null)
        {
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
        }
        text.text = value;
        text.fontSize = fontSize;
        text.fontStyle = FontStyles.Bold;
        text.alignment = alignment;
        text.color = Color.white;
        text.raycastTarget = false;
        return text;
    }

    private void Toggle(int slot)
    {
        // Rejecting slot 0 and out-of-range slots keeps P1 permanently allowed.
        if (slot <= 0 || slot >= Plugin.MAX_PLAYERS)
        {
            return;
        }

        Allowed[slot] = !Allowed[slot];
        // Saved straight away, so the choice survives a restart without another save.
        PlayerPrefs.SetInt(PlayerPrefsPrefix + (slot + 1), Allowed[slot] ? 1 : 0);
        PlayerPrefs.Save();
        RefreshLabels();
        Plugin.Log.LogInfo($"[GlobalMenus] P{slot + 1} permission changed to {(Allowed[slot] ? "ON" : "OFF")}");
    }

    private void RefreshLabels()
    {
        for (var slot = 0; slot < _labels.Length; slot++)
        {
            // Null labels are skipped, which covers calls made before CreatePanel fills the array.
            if (_labels[slot] == null)
            {
                continue;
            }

            _labels[slot].text = slot == 0 ? "P1  ALWAYS ON" : $"P{slot + 1}  {(Allowed[slot] ? "ON" : "OFF")}";
            _labels[slot].color = slot == 0 || Allowed[slot]
                ? new Color(1f, 0.86f, 0.48f, 1f)
                : new Color(0.72f, 0.72f, 0.68f, 1f);
        }
    }
}
