// Stand-in for the game's Health (hit points and team of a unit): only the members the plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class Health : MonoBehaviour
{
    public enum Team
    {
        Neutral,
        PlayerTeam,
        Team2
    }

    // Every enabled Team2 (hostile) health, the live enemies of the scene.
    public static List<Health> team2 = new List<Health>();

    public Team team;
    public bool isPlayer;
    public bool isPlayerAlly;
    public bool InanimateObject;
    public float totalHP = 1f;
    public float HP = 1f;

    // Read by name through reflection (Patches.ReviveRecovery.cs EnsureHealthReflection) and cleared on revive.
    public bool invincible;
    public bool untouchable;
    public bool IgnoreProjectiles;

    public float CurrentHP => HP;

    private void OnEnable()
    {
        RegisterTeam();
    }

    private void Start()
    {
        InitHP();
    }

    private void OnDisable()
    {
        team2.Remove(this);
    }

    // Fills the health up to its total when the unit starts.
    public void InitHP()
    {
        HP = totalHP;
        RegisterTeam();
    }

    // Found by name through reflection and invoked on revive. The stand-in puts no stasis effect on
    // a unit, so there is nothing to clear.
    public void ClearAllStasisEffects()
    {
    }

    private void RegisterTeam()
    {
        if (team == Team.Team2 && !team2.Contains(this))
            team2.Add(this);
    }
}
