/*
 * Runs a building-entry vote with three players by calling trigger handlers directly and stepping
 * frames. The countdown text and the log show that each extra entrant speeds the countdown, and
 * that the building is entered at once when everyone is in. The test then checks that leaving the
 * temple while the altar is in use puts the player back at the altar and starts no vote.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Xunit;

public class BuildingVoteTests
{
    // The physics engine's part: a player's collider enters the trigger.
    static void Enter(MonoBehaviour trigger, PlayerFarming p) =>
        trigger.GetType().GetMethod("OnTriggerEnter2D", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(trigger, new object[] { p.GetComponent<Collider2D>() });

    /// <summary>
    /// Single throws unless exactly one text is named Vote Timer, so each read also checks that
    /// only one countdown is on screen.
    /// </summary>
    static string Timer() => Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.name == "Vote Timer").text;

    [Fact]
    public void BuildingVoteSpeedsUpAndEntersWhenEveryoneIsIn_TempleExitBlockedWhileAltarBusy()
    {
        Host.OpenBaseScene(FollowerLocation.Base);
        Host.PlugInJoysticks(2);
        PlayerFarming[] p = PlayerFarming.players.OrderBy(x => x.playerID).ToArray();
        var temple = new GameObject("Temple Entrance", typeof(EnterBuilding)).GetComponent<EnterBuilding>();
        temple.Destination = FollowerLocation.Church;
        var door = new GameObject("Door", typeof(Door)).GetComponent<Door>();
        door.ConnectionType = 3;

        Enter(temple, p[0]);
        // P3 touches a door while the building vote is running, and the door must stay unused.
        Enter(door, p[2]);
        Assert.False(door.Used);
        FrameLoop.Run(2f);
        Enter(temple, p[1]);
        FrameLoop.Run(1f);
        // 2 s at x1, then 1 s at x1.5: 6.5 s left.
        Assert.Equal("7", Timer());
        // With all three players inside, approval is logged at once, before any more frames run.
        Enter(temple, p[2]);
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("[RoomVote] BUILDING ENTRY APPROVED (3 entered, 0 denied): everyone entered."));
        FrameLoop.Run(2f);
        Assert.Equal(FollowerLocation.Church, PlayerFarming.Location);
        Assert.All(p, x => Assert.True(x.GetComponent<Collider2D>().enabled && x.state.CURRENT_STATE != StateMachine.State.InActive));

        // A sermon at the altar: the exit puts the player back at the altar and no vote starts.
        var altar = new GameObject("Altar", typeof(Interaction_TempleAltar)).GetComponent<Interaction_TempleAltar>();
        altar.transform.position = new Vector3(3f, 3f, 0f);
        // P1 using the altar is what changes how the exit below behaves.
        altar.OnInteract(p[0].state);
        var exit = new GameObject("Temple Exit", typeof(EnterBuilding)).GetComponent<EnterBuilding>();
        Enter(exit, p[1]);
        FrameLoop.Run(2f);
        // P2 ends at the altar's position and the location stays Church, so the exit did not take
        // anyone out of the building.
        Assert.Equal(altar.transform.position, p[1].transform.position);
        Assert.Equal(FollowerLocation.Church, PlayerFarming.Location);
        Assert.DoesNotContain(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.name == "Vote Timer");
    }
}
