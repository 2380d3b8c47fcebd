// Stand-in for the game's HealthPlayer (a player's hearts): only the members the plug-ins use.
public class HealthPlayer : Health
{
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
