// Stand-in for the game's Interaction_BaseTeleporter (the base teleporter that sends players off and spawns them back): only the members the plug-ins use.
using System.Collections;
using Spine;
using UnityEngine;

public class Interaction_BaseTeleporter : Interaction
{
    // One stencil material per player slot; the game has two.
    private Material[] PlayerStencilRT = new Material[2];

    // On the teleport animation's event every player is drawn through its own stencil material.
    private void HandleAnimationStateEvent(TrackEntry trackEntry, Spine.Event e)
    {
        for (int i = 0; i < PlayerFarming.players.Count; i++)
        {
            Material stencil = PlayerStencilRT[i];
            PlayerFarming player = PlayerFarming.players[i];
            if (player == null || player.Spine == null || stencil == null)
                continue;
            MeshRenderer renderer = player.Spine.GetComponent<MeshRenderer>();
            if (renderer != null && renderer.sharedMaterial != null)
                player.Spine.CustomMaterialOverride[renderer.sharedMaterial] = stencil;
        }
    }

    // The player reappears at the teleporter, moved by its offset.
    public IEnumerator SpawnPlayerIE(PlayerFarming playerFarming, Vector3 positionOffset)
    {
        yield return null;
        if (playerFarming != null)
            playerFarming.transform.position = transform.position + positionOffset;
    }
}
