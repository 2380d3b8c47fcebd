/*
 * Checks two menu changes. The pause menu gets an 8P difficulty button placed right after the
 * co-op button, and the cult name menu has Enter confirm. Buttons opens the pause menu for the
 * Lamb and returns the co-op button's siblings in order, so index 0 is the co-op button and index
 * 1 is the inserted button. The difficulty is kept in PlayerPrefs under "COTLMP.8PDifficulty",
 * which is deleted before and after the test so each run starts at NORMAL.
 */
using System.Linq;
using System.Reflection;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using TMPro;
using UnityEngine;
using Xunit;

public class PauseDifficultyAndCultNameTests
{
    /// <summary>
    /// Instance and non-public, used to reach the menus' private fields.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    private static Transform[] Buttons(UIManager ui)
    {
        UIPauseMenuController pause = ui.ShowPauseMenu(PlayerFarming.Instance);
        // One frame lets the plug-in add its button before the siblings are read.
        FrameLoop.Step();
        Transform coop = ((MMButton)typeof(UIPauseMenuController).GetField("_coopButton", Private).GetValue(pause)).transform;
        // Collects all children of the co-op button's parent, in their sibling order.
        return Enumerable.Range(0, coop.parent.childCount).Select(coop.parent.GetChild).ToArray();
    }

    [Fact]
    public void DifficultyButtonFollowsCoopButtonAndCycles()
    {
        Host.OpenBaseScene();
        PlayerPrefs.DeleteKey("COTLMP.8PDifficulty");
        UIManager ui = UIManager.Instance;
        Transform[] buttons = Buttons(ui);
        Assert.Equal("COTLMP 8P Difficulty Button", buttons[1].name);
        TextMeshProUGUI label = buttons[1].GetComponentInChildren<TextMeshProUGUI>(true);
        Assert.Equal("8P DIFFICULTY: NORMAL", label.text);

        // Each click moves one step, NORMAL to HARD to EXTREME.
        buttons[1].GetComponent<MMButton>().onClick.Invoke();
        FrameLoop.Step();
        Assert.Equal("8P DIFFICULTY: HARD", label.text);
        buttons[1].GetComponent<MMButton>().onClick.Invoke();
        FrameLoop.Step();
        Assert.Equal("8P DIFFICULTY: EXTREME", label.text);
        // After two clicks the saved value is 3; the default of -1 would show that nothing had
        // been saved.
        Assert.Equal(3, PlayerPrefs.GetInt("COTLMP.8PDifficulty", -1));
        // The co-op button keeps its own label, here showing two of eight players.
        Assert.Equal("Add Player (2/8)", buttons[0].GetComponentInChildren<TextMeshProUGUI>(true).text);

        // Hides the menu through the controller on the buttons' parent before reopening.
        buttons[0].parent.GetComponent<UIPauseMenuController>().Hide();
        buttons = Buttons(ui);
        // Reopening must not add a second difficulty button.
        Assert.Single(buttons, b => b.name == "COTLMP 8P Difficulty Button");
        // The reopened label is read back from PlayerPrefs and is still EXTREME.
        Assert.Equal("8P DIFFICULTY: EXTREME", buttons[1].GetComponentInChildren<TextMeshProUGUI>(true).text);
        PlayerPrefs.DeleteKey("COTLMP.8PDifficulty");
        PlayerPrefs.Save();
    }

    [Fact]
    public void EnterConfirmsOnlyARealCultName()
    {
        Host.OpenBaseScene();
        // Time is stopped first, so the next assert shows that Show restores the time scale to 1.
        Time.timeScale = 0f;
        var menu = new GameObject("CultNameMenu", typeof(RectTransform)).AddComponent<UICultNameMenuController>();
        menu.Show();
        Assert.Equal(1f, Time.timeScale);
        var input = (TMP_InputField)typeof(UICultNameMenuController).GetField("_nameInputField", Private).GetValue(menu);

        // A name made only of spaces must not be accepted.
        input.text = "   ";
        FrameLoop.PressKey(KeyCode.Return);
        FrameLoop.Step();
        Assert.True(menu.gameObject.activeSelf);

        input.text = "Flock";
        // The keypad Enter key confirms as well as Return.
        FrameLoop.PressKey(KeyCode.KeypadEnter);
        FrameLoop.Step();
        Assert.False(menu.gameObject.activeSelf);
        // Reads the private field holding the accepted name.
        Assert.Equal("Flock", typeof(UICultNameMenuController).GetField("_confirmedName", Private).GetValue(menu));
    }
}
