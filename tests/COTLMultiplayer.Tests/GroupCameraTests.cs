using System.Linq;
using UnityEngine;
using Xunit;

public class GroupCameraTests
{
    [Fact]
    public void CameraFramesAllSixPlayersAndRestoresItsZoom()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        for (int slot = 2; slot < 6; slot++) CoopManager.Instance.SpawnCoopPlayer(slot);
        FrameLoop.Run(0.5f);
        var camera = Object.FindObjectOfType<CameraFollowTarget>();
        for (int i = 0; i < 6; i++) PlayerFarming.players[i].transform.position = new Vector3(4f * i, 0f, 0f);
        camera.targetDistance = 11f;

        FrameLoop.Step();

        Assert.Equal(PlayerFarming.players.Select(p => p.CameraBone).OrderBy(b => b.GetInstanceID()),
            camera.targets.Select(t => t.gameObject).OrderBy(b => b.GetInstanceID()));
        // LateUpdate zoomed to the widened MaxZoom: 11 + 20 / (16/9) * 0.9 (the game's own MaxZoom is 13).
        Assert.Equal(21.125f, camera.targetDistance, 3);
        Assert.Equal(13f, camera.MaxZoom);
        Assert.Equal(10f, camera.ZoomLimiter);
    }
}
