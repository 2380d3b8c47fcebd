// Stand-in for the game's MMVibrate (controller rumble): only the members the plug-ins use.
public static class MMVibrate
{
    // Stops the player's rumble, or every rumble for null. Nothing in the stand-ins rumbles, so there is nothing to stop.
    public static void StopRumble(PlayerFarming playerFarming)
    {
    }
}
