/*
 * Lets Return or keypad Enter confirm the cult-naming menu by invoking its private confirm handler
 * through reflection, but only when the input field's text has a non-whitespace character. Attach
 * adds the component at most once per menu and, in co-op, resumes time and the simulation; Update
 * then checks for the key each frame.
 */
using HarmonyLib;
using Lamb.UI;
using System;
using System.Reflection;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    internal sealed class CultNameAcceptFallback : MonoBehaviour
    {
        /// <summary>
        /// Resolved once for the class; if the method is not found this stays null and Update does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo Confirm = AccessTools.Method(typeof(UICultNameMenuController), "OnConfirmButtonClicked");
        private static readonly FieldInfo NameInput = AccessTools.Field(typeof(UICultNameMenuController), "_nameInputField");
        private UICultNameMenuController _menu;

        internal static void Attach(UICultNameMenuController menu)
        {
            // A repeated Attach on the same menu returns early, so one key press never confirms
            // twice.
            if (menu == null || menu.GetComponent<CultNameAcceptFallback>() != null) return;
            menu.gameObject.AddComponent<CultNameAcceptFallback>()._menu = menu;
            if (CoopManager.CoopActive)
            {
                // Resume game time and the simulation so the confirmation and closing dialogue animate.
                Time.timeScale = 1f; SimulationManager.UnPause();
            }
        }

        private void Update()
        {
            if (_menu == null || Confirm == null || (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter))) return;
            try
            {
                // Confirm on Return only when the entered name holds a real character.
                object input = NameInput?.GetValue(_menu);
                // The text property is looked up by name at runtime; if it is missing, the value
                // is null and nothing is confirmed.
                PropertyInfo textProperty = input?.GetType().GetProperty("text");
                if (!string.IsNullOrWhiteSpace(textProperty?.GetValue(input, null) as string))
                    Confirm.Invoke(_menu, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[QoL] Cult-name Enter fallback failed: " + e.Message); }
        }
    }
}
