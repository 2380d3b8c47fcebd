// Stand-in for the game's PlayerSpells (the player's curse and fervour): only the members the plug-ins use.
using UnityEngine;

public class PlayerSpells : MonoBehaviour
{
    public FaithAmmo faithAmmo;
    public int CurseLevel;
    public float SlowMotionSpeed { get; set; } = 1f;

    public void SetSpell(EquipmentType curse, int level)
    {
        PlayerFarming player = GetComponent<PlayerFarming>();
        if (player != null)
            player.currentCurse = curse;
        CurseLevel = level;
    }
}
