/*
 * Checks two coop safeguards. In the first, a seventh player in a base-game save leads a ranch
 * animal, which grows the following-animal array. In the second, hiding the adoration bar writes
 * no diagnostic line to Debug, and the plug-in logs that it removed that call.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class CoopSafeguardsTests
{
    [Fact]
    public void SeventhPlayerLeadsARanchAnimal()
    {
        Host.OpenBaseScene();
        Host.PlugInJoysticks(6);
        // A save from the base game has room for two following animals.
        DataManager.Instance.FollowingPlayerAnimals = new StructuresData.Ranchable_Animal[2];
        var animal = new GameObject("Ranch Animal", typeof(Interaction_Ranchable)).GetComponent<Interaction_Ranchable>();
        animal.Animal = new StructuresData.Ranchable_Animal();

        animal.OnInteract(PlayerFarming.players.Single(p => p.playerID == 6).state);

        Assert.Equal(Interaction_Ranchable.State.Following, animal.CurrentState);
        // The two-slot array grows to eight, and the animal is stored at index 6, the interacting
        // player's ID.
        Assert.Equal(8, DataManager.Instance.FollowingPlayerAnimals.Length);
        Assert.Same(animal.Animal, DataManager.Instance.FollowingPlayerAnimals[6]);
        // The label names the player holding the animal, counting from 1.
        Assert.Equal("Release (P7)", animal.GetLabel());
    }

    [Fact]
    public void HidingTheAdorationBarLogsNoError()
    {
        Host.OpenBaseScene();
        var adoration = new GameObject("Adoration", typeof(AnimationAdorationUI)).GetComponent<AnimationAdorationUI>();
        // Only Debug lines written after this point are checked.
        int before = Debug.Lines.Count;

        adoration.Hide(true);

        Assert.False(adoration.gameObject.activeSelf);
        Assert.DoesNotContain(Debug.Lines.Skip(before), l => l.Contains("Hide adoration"));
        // The plug-in reports that it removed one hide diagnostic call from the game's code.
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("[MP] Removed 1 vanilla animal adoration hide diagnostic call(s)"));
    }
}
