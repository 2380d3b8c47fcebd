// Stand-in for the game's EnemyRoundsBase (the waves of enemies of a combat room): only the members the
// plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class EnemyRoundsBase : MonoBehaviour
{
    public static EnemyRoundsBase Instance;

    // True once the last round has started and every enemy of it is dead or gone.
    public bool Completed;

    private readonly List<Health> enemiesInRound = new List<Health>();
    private int currentRound;
    private int roundCount;

    private void OnEnable()
    {
        Instance = this;
    }

    private void OnDisable()
    {
        if (Instance == this)
            Instance = null;
    }

    public void RoundStarted(int round, int totalRounds)
    {
        currentRound = round;
        roundCount = totalRounds;
        enemiesInRound.Clear();
        Completed = false;
    }

    public void AddEnemyToRound(Health e)
    {
        if (e != null && !enemiesInRound.Contains(e))
            enemiesInRound.Add(e);
    }

    private void Update()
    {
        if (Completed || roundCount <= 0 || currentRound < roundCount || enemiesInRound.Count == 0)
            return;

        foreach (Health enemy in enemiesInRound)
        {
            if (enemy != null && enemy.gameObject.activeInHierarchy && enemy.HP > 0f)
                return;
        }
        Completed = true;
    }
}
