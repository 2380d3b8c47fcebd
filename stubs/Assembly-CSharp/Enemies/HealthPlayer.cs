// Stand-in for the game's HealthPlayer (a player's hearts): only the members the plug-ins use.
using System;

public class HealthPlayer : Health
{
    // Every heart bar hears when any player's HP or total HP changes.
    public static event Action<HealthPlayer> OnHPUpdated;
    public static event Action<HealthPlayer> OnTotalHPUpdated;
    private float _announcedHP = -1f;
    private float _announcedTotalHP = -1f;
    public float BlackHearts;
    public float BlueHearts;
    public float SpiritHearts;
    public float PLAYER_FIRE_HEARTS;
    public float PLAYER_ICE_HEARTS;

    // A player starts on the player team with three full hearts (two HP per heart).
    public HealthPlayer()
    {
        isPlayer = true;
        team = Team.PlayerTeam;
        totalHP = 6f;
        HP = 6f;
    }

    // Hits and heals set HP directly; a change is announced once a frame.
    private void Update()
    {
        if (totalHP != _announcedTotalHP)
        {
            _announcedTotalHP = totalHP;
            OnTotalHPUpdated?.Invoke(this);
        }
        if (HP != _announcedHP)
        {
            _announcedHP = HP;
            OnHPUpdated?.Invoke(this);
        }
    }

    public float PLAYER_HEALTH
    {
        get => HP;
        set => HP = value;
    }

    public float PLAYER_TOTAL_HEALTH
    {
        get => totalHP;
        set => totalHP = value;
    }

    public float PLAYER_SPIRIT_HEARTS
    {
        get => SpiritHearts;
        set => SpiritHearts = value;
    }

    public float PLAYER_BLUE_HEARTS
    {
        get => BlueHearts;
        set => BlueHearts = value;
    }

    public float PLAYER_BLACK_HEARTS
    {
        get => BlackHearts;
        set => BlackHearts = value;
    }
}
