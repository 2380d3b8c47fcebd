/*
 * Runs dungeon door votes with three players. Trigger handlers are called through reflection, and
 * deny presses are faked. The test checks the countdown text, the room the biome enters and the
 * log. An even split waits for the timer and then approves, while a majority of denials ends the
 * vote at once. A player whose vote was denied cannot start another at that door.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using MMBiomeGeneration;
using TMPro;
using UnityEngine;
using Xunit;

public class DoorVoteTests
{
    // The physics engine's part: a player's collider enters the door trigger.
    static void Touch(Door door, PlayerFarming p) =>
        typeof(Door).GetMethod("OnTriggerEnter2D", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(door, new object[] { p.GetComponent<Collider2D>() });

    /// <summary>
    /// Presses action 94 for one frame. The release takes effect on whatever frame the test steps
    /// next.
    /// </summary>
    static void Deny(PlayerFarming p)
    {
        p.rewiredPlayer.SetButton(94, true);
        FrameLoop.Step();
        p.rewiredPlayer.SetButton(94, false);
    }

    /// <summary>
    /// Single throws unless exactly one Vote Timer text exists.
    /// </summary>
    static string Timer() => Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.name == "Vote Timer").text;

    [Fact]
    public void DoorVoteIsApprovedWhenTheTimerRunsOutAndDeniedByMajority()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        Host.PlugInJoysticks(2);
        BiomeGenerator biome = BiomeGenerator.Instance;
        var door = new GameObject("Door", typeof(Door)) { tag = "North Door" }.GetComponent<Door>();
        door.ConnectionType = 3;
        PlayerFarming[] p = PlayerFarming.players.OrderBy(x => x.playerID).ToArray();
        // Log lines before this index belong to earlier tests and are skipped.
        int start = ManualLogSource.Lines.Count;

        // P3 enters, P2 denies: 1 against 1, so the vote waits for the countdown.
        Touch(door, p[2]);
        Deny(p[1]);
        FrameLoop.Run(4f);
        // An expected 6 after 4 s fits a 10 s countdown. No room is entered while it runs.
        Assert.Equal("6", Timer());
        Assert.Null(biome.CurrentRoom);
        // 8 more seconds runs 12 in all, past the countdown, so the door is used and its room
        // entered.
        FrameLoop.Run(8f);
        Assert.Equal("Door", biome.CurrentRoom.GameObjectPath);
        Assert.All(p, x => Assert.True(x.GetComponent<Collider2D>().enabled && x.state.CURRENT_STATE != StateMachine.State.InActive));
        var lines = ManualLogSource.Lines.Skip(start).ToList();
        // The Substring drops the log's bracketed prefix, up to the first "] ", so the message is
        // compared in full.
        Assert.Contains("[RoomVote] ENTRY APPROVED (1 entered, 1 denied): timer expired without DENY exceeding entry.", lines.Select(l => l.Substring(l.IndexOf("] ") + 2)));
        Assert.Contains(lines, l => l.Contains("Routed room door trigger from playerID=2 through Lamb"));
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("[RoomVote] Loaded Cult-style panel PNG 4x4."));

        // P2 starts a vote at a new door, P1 and P3 deny: denied, and P2 cannot start another.
        door = new GameObject("Door 2", typeof(Door)).GetComponent<Door>();
        door.ConnectionType = 3;
        Touch(door, p[1]);
        Deny(p[0]);
        Deny(p[2]);
        // Two denials against one entrant deny the vote at once, with no frames run out.
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("[RoomVote] ENTRY DENIED (1 entered, 2 denied)"));
        // The denied entrant's collider is enabled again.
        Assert.True(p[1].GetComponent<Collider2D>().enabled);
        Touch(door, p[1]);
        // 11 s is longer than the countdown, yet the door stays unused and no timer appears,
        // because P2's second touch starts nothing.
        FrameLoop.Run(11f);
        Assert.False(door.Used);
        Assert.DoesNotContain(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.name == "Vote Timer");
    }
}
