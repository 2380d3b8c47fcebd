/*
 * Checks that enemy health grows with five players in a dungeon. The increase applies once, not
 * again on a later InitHP call. A boss gets its own larger factor, while an ally and the player
 * keep their values.
 */
using UnityEngine;
using Xunit;

public class EnemyHealthScalingTests
{
    /// <summary>
    /// Builds an enemy on Team2 whose HP and totalHP both start at hp. The boss and ally flags are
    /// set on its UnitObject and Health.
    /// </summary>
    private static Health Enemy(float hp, bool boss = false, bool ally = false)
    {
        var enemy = new GameObject(boss ? "Boss" : "Enemy");
        var health = enemy.AddComponent<Health>();
        health.team = Health.Team.Team2;
        health.totalHP = health.HP = hp;
        health.isPlayerAlly = ally;
        enemy.AddComponent<UnitObject>().IsBoss = boss;
        return health;
    }

    [Fact]
    public void EnemyHealthGrowsOnceWithFivePlayersInADungeon()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        for (int slot = 2; slot < 5; slot++) CoopManager.Instance.SpawnCoopPlayer(slot);
        Health enemy = Enemy(10f), boss = Enemy(100f, boss: true), ally = Enemy(10f, ally: true);

        FrameLoop.Step();
        enemy.InitHP();

        // 10 becomes 17.5, a factor of 1.75. Had the InitHP call above scaled it again, it would
        // read 30.625.
        Assert.Equal(17.5f, enemy.HP, 3);
        Assert.Equal(17.5f, enemy.totalHP, 3);
        // The boss goes from 100 to 295, a factor of 2.95.
        Assert.Equal(295f, boss.HP, 3);
        Assert.Equal(10f, ally.HP);
        Assert.Equal(6f, PlayerFarming.players[0].health.totalHP);
    }
}
