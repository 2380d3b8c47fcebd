// Stand-in for the game's CoopAssignInputOption (one input row of the controller-assignment menu): only the members the plug-ins use.
using TMPro;
using UnityEngine;

namespace Lamb.UI;

public class CoopAssignInputOption : MonoBehaviour
{
    public int selection;
    public bool inputLock;
    private TextMeshProUGUI _padNumText;

    private void Awake()
    {
        if (_padNumText == null)
        {
            GameObject label = new GameObject("PadNumber", typeof(RectTransform));
            label.transform.SetParent(transform, false);
            _padNumText = label.AddComponent<TextMeshProUGUI>();
        }
    }

    // -1 puts the input on the main player's side, 1 on a new player's side. A move that is not
    // instant takes the input lock, which the menu releases on a frame without input.
    public void SetSelection(int value, bool instant)
    {
        if (!instant)
        {
            if (inputLock)
                return;
            inputLock = true;
        }
        selection = value;
    }

    public void SetpadNumDisplay(int padNum)
    {
        _padNumText.gameObject.SetActive(padNum >= 0);
        _padNumText.text = padNum >= 0 ? padNum.ToString() : string.Empty;
    }
}
