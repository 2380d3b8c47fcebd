// Stand-in for the game's CoopIndicatorIcon (a co-op player's HUD badge): only the members the plug-ins use.
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CoopIndicatorIcon : MonoBehaviour
{
    private static readonly List<CoopIndicatorIcon> Icons = new List<CoopIndicatorIcon>();

    public Image LambImage;
    public Image GoatImage;
    public TextMeshProUGUI UserName;
    public bool isLambIcon;
    private bool animateOnDamaged = true;

    private void Awake()
    {
        if (LambImage == null)
            LambImage = CreateChild("Lamb").AddComponent<Image>();
        if (GoatImage == null)
            GoatImage = CreateChild("Goat").AddComponent<Image>();
        if (UserName == null)
            UserName = CreateChild("UserName").AddComponent<TextMeshProUGUI>();
    }

    private GameObject CreateChild(string name)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(transform, false);
        return child;
    }

    private void OnEnable()
    {
        if (!Icons.Contains(this))
            Icons.Add(this);
    }

    private void OnDisable()
    {
        Icons.Remove(this);
    }

    public void SetUsername(int playernumber)
    {
        isLambIcon = playernumber == 0;
        if (LambImage != null)
            LambImage.gameObject.SetActive(isLambIcon);
        if (GoatImage != null)
            GoatImage.gameObject.SetActive(!isLambIcon);
        if (UserName != null)
            UserName.text = "P" + (playernumber + 1);
    }

    public static void AnimateDamageOnIcons(PlayerFarming playerFarming)
    {
        foreach (CoopIndicatorIcon icon in Icons.ToArray())
        {
            if (icon == null || !icon.animateOnDamaged)
                continue;
            Image image = icon.isLambIcon ? icon.LambImage : icon.GoatImage;
            if (image == null)
                continue;
            image.color = Color.red;
            DOTween.To(() => image.color, c => image.color = c, Color.white, 0.5f);
        }
    }
}
