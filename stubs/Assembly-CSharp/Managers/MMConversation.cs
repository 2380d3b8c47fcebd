// Stand-in for the game's MMTools.MMConversation (the dialogue box: plays a conversation line by line): only the members the plug-ins use.
using System;
using System.Collections.Generic;
using src.UINavigator;
using UnityEngine;

namespace MMTools;

public class ConversationEntry
{
    public GameObject Speaker;
    public string Text;
    // Camera distance while this line is said.
    public float Zoom = 8f;
}

public class ConversationObject
{
    public List<ConversationEntry> Entries = new List<ConversationEntry>();
    // Called once the conversation has closed.
    public Action CallBack;
}

public class MMConversation : MonoBehaviour
{
    public static bool isPlaying;
    // A bark is said in passing: no letterbox, no freeze.
    public static bool isBark;
    public static ConversationObject CURRENT_CONVERSATION;
    public static MMConversation mmConversation;
    private int index;

    public static void Play(ConversationObject conversation, bool SetPlayerInactiveOnStart = true, bool bark = false,
        PlayerFarming playerFarming = null)
    {
        if (mmConversation == null)
            mmConversation = new GameObject("MMConversation").AddComponent<MMConversation>();
        CURRENT_CONVERSATION = conversation;
        isPlaying = true;
        isBark = bark;
        GameManager gameManager = GameManager.GetInstance();
        if (!bark && gameManager != null)
            gameManager.OnConversationNew(SetPlayerInactiveOnStart, false, true, playerFarming);
        mmConversation.index = -1;
        mmConversation.Next();
    }

    // The player allowed to give menu input (else the Lamb) advances the conversation.
    private void Update()
    {
        if (!isPlaying || CURRENT_CONVERSATION == null)
            return;
        UINavigatorNew navigator = UINavigatorNew.Instance;
        PlayerFarming player = navigator != null ? navigator.AllowInputOnlyFromPlayer : null;
        if (InputManager.Gameplay.GetAdvanceDialogueButtonDown(player))
            Next();
    }

    private void Next()
    {
        index++;
        if (index >= CURRENT_CONVERSATION.Entries.Count)
        {
            DoClose(false, CURRENT_CONVERSATION.CallBack, isBark);
            return;
        }
        GameManager gameManager = GameManager.GetInstance();
        ConversationEntry entry = CURRENT_CONVERSATION.Entries[index];
        if (!isBark && gameManager != null)
            gameManager.OnConversationNext(entry.Speaker, entry.Zoom);
    }

    private void DoClose(bool instant, Action callback, bool bark)
    {
        isPlaying = false;
        isBark = false;
        CURRENT_CONVERSATION = null;
        if (mmConversation == this)
            mmConversation = null;
        Destroy(gameObject);
        GameManager gameManager = GameManager.GetInstance();
        if (!bark && gameManager != null)
            gameManager.OnConversationEnd(true, true);
        callback?.Invoke();
    }

    // Drops the conversation without closing it: no callback, no presentation reset.
    public static void ClearConversation()
    {
        isPlaying = false;
        isBark = false;
        CURRENT_CONVERSATION = null;
        if (mmConversation != null)
            Destroy(mmConversation.gameObject);
        mmConversation = null;
    }
}
