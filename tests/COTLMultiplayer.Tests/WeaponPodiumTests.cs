/*
 * Checks a co-op weapon podium in a new run with five players. The podium is set up by reflection,
 * and setting a weapon on it creates one free podium for each extra player. Each free podium gives
 * its weapon at the chosen level to its own player, and the shared podium keeps its own weapon.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class WeaponPodiumTests
{
    [Fact]
    public void CoopPodiumGetsOneFreePodiumPerExtraPlayer()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        Host.PlugInJoysticks(4);
        GameManager.GetInstance().NewRun();
        var podium = new GameObject("Weapon Podium", typeof(Interaction_WeaponSelectionPodium)).GetComponent<Interaction_WeaponSelectionPodium>();
        // isCoopPodium is private, so it is set and read by reflection.
        var isCoop = AccessTools.Field(typeof(Interaction_WeaponSelectionPodium), "isCoopPodium");
        isCoop.SetValue(podium, true);
        podium.IncreaseWeaponLevel = true;

        podium.SetWeapon(2);
        // Called twice, but the test still finds only three clones, not six.
        podium.SetWeapon(2);

        // The clones are sorted by name, so index i is P(i + 3), which is playerID i + 2.
        var clones = Object.FindObjectsOfType<Interaction_WeaponSelectionPodium>().Where(p => p != podium).OrderBy(p => p.name).ToList();
        Assert.Equal(new[] { "WeaponPodium_P3", "WeaponPodium_P4", "WeaponPodium_P5" }, clones.Select(p => p.name));
        for (int i = 0; i < 3; i++)
        {
            var clone = clones[i];
            // x is -1.45, 0 and 1.45 for the three clones, all at y 1.35.
            Assert.Equal(new Vector3((i - 1) * 1.45f, 1.35f, 0f), clone.transform.position);
            // The clones are not coop podiums themselves, and they keep weapon level 2.
            Assert.True(clone.Interactable && !(bool)isCoop.GetValue(clone) && clone.WeaponLevel == 2);
            var player = PlayerFarming.players.Single(p => p.playerID == i + 2);
            clone.OnInteract(player.state);
            Assert.True(player.currentWeapon == EquipmentType.Sword && player.playerWeapon.WeaponLevel == 2);
            Assert.True(clone.WeaponTaken);
        }
        // Taking weapons from the clones leaves the original podium's weapon in place.
        Assert.False(podium.WeaponTaken);
    }
}
