// Stand-in for the game's HUD_ActiveTrinketsCoOp (a co-op player's trinket card on the HUD): only the members the plug-ins use.
using TMPro;
using UnityEngine;

public class HUD_ActiveTrinketsCoOp : MonoBehaviour
{
    public PlayerFarming playerFarming;
    public TrinketCard CardPrefab;
    private bool _romanNumerals;

    private void Awake()
    {
        if (CardPrefab == null)
        {
            GameObject card = new GameObject("Card", typeof(RectTransform));
            card.transform.SetParent(transform, false);
            CardPrefab = card.AddComponent<TrinketCard>();
            GameObject quantity = new GameObject("CardQuantity", typeof(RectTransform));
            quantity.transform.SetParent(card.transform, false);
            CardPrefab.CardQuantity = quantity.AddComponent<TextMeshProUGUI>();
            card.SetActive(false);
        }
    }

    // The card shows the number of trinkets the given player carries this run.
    public void OnTrinketsChanged(PlayerFarming playerFarming)
    {
        int count = playerFarming.RunTrinkets.Count;
        CardPrefab.gameObject.SetActive(count > 0);
        CardPrefab.CardQuantity.text = FormatQuantity(count);
    }

    public void OnRomanNumeralSettingChanged(bool state)
    {
        _romanNumerals = state;
        CardPrefab.CardQuantity.text = FormatQuantity(playerFarming.RunTrinkets.Count);
    }

    private string FormatQuantity(int count)
    {
        if (!_romanNumerals || count <= 0)
            return count.ToString();
        int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
        string text = string.Empty;
        for (int i = 0; i < values.Length; i++)
        {
            while (count >= values[i])
            {
                text += numerals[i];
                count -= values[i];
            }
        }
        return text;
    }

    public class TrinketCard : MonoBehaviour
    {
        public TextMeshProUGUI CardQuantity;
    }
}
