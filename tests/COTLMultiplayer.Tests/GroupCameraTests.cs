/*
 * Checks that the group camera frames every player and keeps a wider zoom than the game's own
 * limit. Six players are placed standing still, then the camera distance is read over 60 more
 * frames to show that it has settled.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class GroupCameraTests
{
    [Fact]
    public void CameraFramesAllSixPlayersAndHoldsItsZoom()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        // Slots 2 to 5 are added to the two players already in the scene, making six.
        for (int slot = 2; slot < 6; slot++) CoopManager.Instance.SpawnCoopPlayer(slot);
        FrameLoop.Run(0.5f);
        var camera = Object.FindObjectOfType<CameraFollowTarget>();
        // Six players standing still, spread 20 x 6.
        for (int i = 0; i < 6; i++) PlayerFarming.players[i].transform.position = new Vector3(4f * i, 6f * (i % 2), 0f);

        FrameLoop.Run(3f);

        // Both sides are sorted by instance ID, so only the set of camera targets is compared, not
        // their order.
        Assert.Equal(PlayerFarming.players.Select(p => p.CameraBone).OrderBy(b => b.GetInstanceID()),
            camera.targets.Select(t => t.gameObject).OrderBy(b => b.GetInstanceID()));
        // The camera settles at the widened MaxZoom, 11 + 20 / (16/9) * 0.9 (the game's own MaxZoom is 13), and holds it.
        Assert.Equal(21.125f, camera.distance, 1);
        for (int frame = 0; frame < 60; frame++)
        {
            FrameLoop.Step();
            Assert.Equal(21.125f, camera.distance, 1);
        }
        // The game's own fields keep their values; only the distance goes past MaxZoom.
        Assert.Equal(11f, camera.targetDistance);
        Assert.Equal(13f, camera.MaxZoom);
        Assert.Equal(10f, camera.ZoomLimiter);
    }
}
