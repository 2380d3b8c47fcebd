// Stand-in for the game's EnemySpawner (brings an enemy into a room): only the members the plug-ins use.
using UnityEngine;

public class EnemySpawner : MonoBehaviour
{
    // Spawns a copy of the enemy prefab Spawn at Position under Parent and returns it.
    public static GameObject Create(Vector3 Position, Transform Parent, GameObject Spawn)
    {
        EnemySpawner spawner = MakeSpawner(Position, Parent);
        return spawner.InitAndInstantiate(Spawn);
    }

    // Brings an already made (usually inactive) enemy Spawn into the room at Position under Parent.
    public static void CreateWithAndInitInstantiatedEnemy(Vector3 Position, Transform Parent, GameObject Spawn)
    {
        EnemySpawner spawner = MakeSpawner(Position, Parent);
        spawner.Init(Spawn);
    }

    public GameObject InitAndInstantiate(GameObject Spawn)
    {
        GameObject enemy = Object.Instantiate(Spawn, transform.parent);
        Init(enemy);
        return enemy;
    }

    // Places the enemy at the spawner, shows it, adds it to the running round and removes the spawner.
    public void Init(GameObject Spawn)
    {
        Spawn.transform.SetParent(transform.parent);
        Spawn.transform.position = transform.position;
        Spawn.SetActive(true);

        Health health = Spawn.GetComponent<Health>();
        if (health != null && EnemyRoundsBase.Instance != null)
            EnemyRoundsBase.Instance.AddEnemyToRound(health);

        Object.Destroy(gameObject);
    }

    private static EnemySpawner MakeSpawner(Vector3 position, Transform parent)
    {
        GameObject spawnerObject = new GameObject("EnemySpawner");
        spawnerObject.transform.SetParent(parent);
        spawnerObject.transform.position = position;
        return spawnerObject.AddComponent<EnemySpawner>();
    }
}
