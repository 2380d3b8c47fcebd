// Stand-in for the game's UpgradeSystem (unlocked upgrades and their cooldowns): only the members the plug-ins use.
using System.Collections.Generic;

public static class UpgradeSystem
{
    public enum Type
    {
        Ritual_Sermon,
        Ritual_SinOnboarding,
        Ritual_DisciplineOnboarding
    }

    public static readonly HashSet<Type> UnlockedUpgrades = new HashSet<Type>();
    public static readonly Dictionary<Type, float> Cooldowns = new Dictionary<Type, float>();

    public static bool GetUnlocked(Type type)
    {
        return UnlockedUpgrades.Contains(type);
    }

    public static void ClearCooldown(Type type)
    {
        Cooldowns.Remove(type);
    }
}
