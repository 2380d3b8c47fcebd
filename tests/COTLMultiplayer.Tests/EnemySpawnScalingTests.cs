/*
 * Checks enemy copies with five players in a dungeon on a saved difficulty setting. A wave spawn
 * copies a regular enemy once and a boss not at all. A room encounter gets one copy of each unit.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class EnemySpawnScalingTests
{
    /// <summary>
    /// The PlayerPrefs key for the difficulty. Each test deletes it in finally so later tests don't
    /// inherit it.
    /// </summary>
    private const string DifficultyKey = "COTLMP.8PDifficulty";

    private static GameObject Enemy(string name, Transform parent, UnitObject.Enemy type = UnitObject.Enemy.Regular)
    {
        var enemy = new GameObject(name);
        enemy.transform.SetParent(parent);
        enemy.AddComponent<Health>().team = Health.Team.Team2;
        enemy.AddComponent<UnitObject>().EnemyType = type;
        return enemy;
    }

    /// <summary>
    /// Counts only active Health objects under the room, including children that are inactive, so
    /// that disabled ones are left out.
    /// </summary>
    private static int ActiveEnemies(Transform room) =>
        room.GetComponentsInChildren<Health>(true).Count(h => h.gameObject.activeInHierarchy);

    private static void FivePlayersInADungeonOnNormal()
    {
        Host.OpenBaseScene(FollowerLocation.Dungeon1_1);
        PlayerPrefs.SetInt(DifficultyKey, 1);
        for (int slot = 2; slot < 5; slot++) CoopManager.Instance.SpawnCoopPlayer(slot);
        FrameLoop.Step();
    }

    [Fact]
    public void WaveSpawnBringsOneCopyOfARegularEnemyAndNoneOfABoss()
    {
        FivePlayersInADungeonOnNormal();
        try
        {
            var rounds = new GameObject("Rounds").AddComponent<EnemyRoundsBase>();
            var room = new GameObject("Room").transform;
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            GameObject regular = Enemy("Skeleton", prefabs.transform), boss = Enemy("Boss", prefabs.transform, UnitObject.Enemy.Boss);
            rounds.RoundStarted(1, 3);

            EnemySpawner.Create(Vector3.zero, room, regular);
            // The regular spawn gives two: the spawned enemy plus one copy.
            Assert.Equal(2, ActiveEnemies(room));
            EnemySpawner.Create(Vector3.zero, room, boss);
            // The boss adds only itself, taking the count from 2 to 3.
            Assert.Equal(3, ActiveEnemies(room));
        }
        finally { PlayerPrefs.DeleteKey(DifficultyKey); }
    }

    [Fact]
    public void RoomEncounterOfFourGetsFourCopies()
    {
        FivePlayersInADungeonOnNormal();
        try
        {
            var encounter = new GameObject("Encounter");
            for (int i = 0; i < 4; i++) Enemy("Unit" + i, encounter.transform);

            encounter.AddComponent<EnemyEncounterChanceEvents>();
            FrameLoop.Step();

            // Four units become eight, one copy of each.
            Assert.Equal(8, ActiveEnemies(encounter.transform));
        }
        finally { PlayerPrefs.DeleteKey(DifficultyKey); }
    }
}
