// Stand-in for the game's Health_Manager (the HUD part holding the players' heart bars): only the members the plug-ins use.
using UnityEngine;

public class Health_Manager : MonoBehaviour
{
    private HUD_Hearts health_firstPlayer;
    private HUD_Hearts health_secondPlayer;
    private GameObject healthDungeonTwoPlayer;

    private void Awake()
    {
        if (health_firstPlayer == null)
            health_firstPlayer = CreateBar("HUD_Hearts_P1", transform);
        if (healthDungeonTwoPlayer == null)
        {
            healthDungeonTwoPlayer = new GameObject("HealthDungeonTwoPlayer", typeof(RectTransform));
            healthDungeonTwoPlayer.transform.SetParent(transform, false);
            ((RectTransform)healthDungeonTwoPlayer.transform).anchoredPosition = new Vector2(0f, -50f);
            health_secondPlayer = CreateBar("HUD_Hearts_P2", healthDungeonTwoPlayer.transform);
            healthDungeonTwoPlayer.SetActive(false);
        }
    }

    private static HUD_Hearts CreateBar(string name, Transform parent)
    {
        GameObject bar = new GameObject(name, typeof(RectTransform));
        bar.transform.SetParent(parent, false);
        ((RectTransform)bar.transform).sizeDelta = new Vector2(300f, 40f);
        HUD_Hearts hearts = bar.AddComponent<HUD_Hearts>();
        bar.SetActive(false);
        return hearts;
    }

    // In a dungeon each player gets a bar when the HUD starts or when the player is added.
    private void Update()
    {
        if (!GameManager.IsDungeon(PlayerFarming.Location))
            return;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && player.hudHearts == null)
                Init(player);
        }
    }

    // The Lamb gets the first bar, the other player the second one; a bar shows once it has its player.
    public void Init(PlayerFarming p)
    {
        HUD_Hearts bar = p.isLamb ? health_firstPlayer : health_secondPlayer;
        if (!p.isLamb)
            healthDungeonTwoPlayer.SetActive(true);
        bar.InitDungeon(p);
        p.hudHearts = bar;
        bar.gameObject.SetActive(true);
    }
}
