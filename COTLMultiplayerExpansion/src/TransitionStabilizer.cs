/*
 * Helpers for a room-entry vote: reading a DENY press, hiding players while the vote runs, a
 * per-player DENY cooldown, and a lazily loaded panel sprite. Hide stores each player's renderer
 * and collider flags, state, state lock and indicator, then disables them and drops the player
 * from the camera. PrepareForApprovedTransition turns physics and state back on while renderers
 * stay off. RestoreAll or RestoreAndSpread then restore everything and empty the table.
 * BlockDeniedInitiator sets an unscaled-time deadline, which IsInitiatorBlocked checks and expires
 * when read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    internal static class TransitionDenyInput
    {
        /// <summary>
        /// Rewired action id that IsHeld and IsDown read as the cancel button.
        /// </summary>
        private const int REWIRED_ACTION_CANCEL = 94;

        /// <summary>
        /// Held-state check that returns true on the first source found pressed: the heavy-attack
        /// button, then the cancel action, then the tenth button of any vJoy joystick. Each block
        /// swallows its own exceptions, so a failure reading heavy attack still lets the Rewired
        /// checks run.
        /// </summary>
        internal static bool IsHeld(PlayerFarming player)
        {
            if (player == null) return false;
            try { if (InputManager.Gameplay.GetHeavyAttackButtonHeld(player)) return true; }
            catch { }
            try
            {
                // The game's cancel action counts as DENY. On vJoy devices the
                // tenth button is read directly, independent from the Y vote.
                if (player.rewiredPlayer != null && player.rewiredPlayer.GetButton(REWIRED_ACTION_CANCEL))
                    return true;
                if (player.rewiredPlayer == null || player.rewiredPlayer.controllers == null || player.rewiredPlayer.controllers.Joysticks == null)
                    return false;
                foreach (Joystick joystick in player.rewiredPlayer.controllers.Joysticks)
                {
                    if (joystick == null || !IsVJoy(joystick)) continue;
                    // Counts only Button-type elements, so axes and other elements do not shift
                    // the index.
                    int buttonIndex = 0;
                    foreach (Rewired.Controller.Element element in joystick.Elements)
                    {
                        if (element == null || element.type != ControllerElementType.Button) continue;
                        // Post-increment compares the value before counting, so the match is the
                        // tenth button (index 9). The device is queried only for that one element,
                        // and only if it has an identifier.
                        if (buttonIndex++ == 9 && element.elementIdentifier != null && joystick.GetButtonById(element.elementIdentifier.id))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Edge-triggered counterpart of IsHeld that covers only heavy attack and the cancel
        /// action, without the vJoy fallback. Any exception gives false.
        /// </summary>
        internal static bool IsDown(PlayerFarming player)
        {
            try { return InputManager.Gameplay.GetHeavyAttackButtonDown(player) ||
                    (player != null && player.rewiredPlayer != null && player.rewiredPlayer.GetButtonDown(REWIRED_ACTION_CANCEL)); }
            catch { return false; }
        }

        private static bool IsVJoy(Joystick joystick)
        {
            // A null field becomes empty, so a joystick matches if "vJoy" appears in any of its
            // three names, in any letter case.
            string text = (joystick.name ?? string.Empty) + " " + (joystick.hardwareName ?? string.Empty) + " " + (joystick.hardwareIdentifier ?? string.Empty);
            return text.IndexOf("vJoy", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    internal static class TransitionVotePlayerState
    {
        /// <summary>
        /// Snapshot taken by Hide so that later restores can put back exactly what was there
        /// before.
        /// </summary>
        private sealed class HiddenPlayer
        {
            internal PlayerFarming Player;
            internal StateMachine.State PreviousState;
            internal bool PreviousStateLock;
            internal bool IndicatorWasActive;
            /// <summary>
            /// Maps each component to its enabled flag as it was before Hide disabled it.
            /// </summary>
            internal readonly Dictionary<Renderer, bool> Renderers = new Dictionary<Renderer, bool>();
            internal readonly Dictionary<Collider2D, bool> Colliders = new Dictionary<Collider2D, bool>();
        }

        /// <summary>
        /// Keyed by playerID, with at most one snapshot per player. Presence here is what IsHidden
        /// reports.
        /// </summary>
        private static readonly Dictionary<int, HiddenPlayer> Hidden = new Dictionary<int, HiddenPlayer>();
        // PlayerID -> unscaled-time deadline. Used to stop a denier from
        // repeatedly spamming the room-entry vote. Per-player: other players
        // are unaffected.
        private static readonly Dictionary<int, float> DeniedInitiatorCooldowns = new Dictionary<int, float>();
        /// <summary>
        /// Per-player unscaled time before which IsInitiatorBlocked will not log again.
        /// </summary>
        private static readonly Dictionary<int, float> NextCooldownLogAt = new Dictionary<int, float>();

        internal static bool IsHidden(PlayerFarming player)
        {
            return player != null && Hidden.ContainsKey(player.playerID);
        }

        internal static void Hide(PlayerFarming player)
        {
            // A second Hide on the same player would record the already disabled renderers as
            // their originals, so it returns early instead.
            if (player == null || player.gameObject == null || Hidden.ContainsKey(player.playerID)) return;
            var hidden = new HiddenPlayer
            {
                Player = player,
                PreviousState = player.state != null ? player.state.CURRENT_STATE : StateMachine.State.Idle,
                PreviousStateLock = player.state != null && player.state.LockStateChanges,
                IndicatorWasActive = player.CoopIndicatorGoat != null && player.CoopIndicatorGoat.activeSelf,
            };
            // Passing true includes inactive children, so components on inactive objects are also
            // recorded and disabled.
            foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                hidden.Renderers[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
            foreach (Collider2D collider in player.GetComponentsInChildren<Collider2D>(true))
            {
                if (collider == null) continue;
                hidden.Colliders[collider] = collider.enabled;
                collider.enabled = false;
            }
            if (player.CoopIndicatorGoat != null) player.CoopIndicatorGoat.SetActive(false);
            if (player.state != null)
            {
                // The lock is cleared before the write and set after it. The player is then left
                // InActive and locked, whatever the earlier lock value was; that value is kept in
                // PreviousStateLock.
                player.state.LockStateChanges = false;
                player.state.CURRENT_STATE = StateMachine.State.InActive;
                player.state.LockStateChanges = true;
            }
            Hidden[player.playerID] = hidden;
            RemoveFromCamera(player);
        }

        /// <summary>
        /// Restores the colliders and the previous state of every hidden
        /// participant while their renderers stay disabled.
        /// </summary>
        internal static void PrepareForApprovedTransition()
        {
            // Leaves entries in Hidden, so a later RestoreAll or RestoreAndSpread still re-enables
            // the renderers and indicator.
            foreach (HiddenPlayer hidden in Hidden.Values)
                RestorePhysicsAndState(hidden);
        }

        internal static void RestoreAll()
        {
            foreach (HiddenPlayer hidden in Hidden.Values) RestoreSnapshot(hidden);
            // Cleared only after the loop, because RestoreSnapshot does not change Hidden during
            // the enumeration.
            Hidden.Clear();
        }

        internal static void RestoreAndSpread(Action<PlayerFarming> spreadPlayer)
        {
            // Players are collected first and the table is cleared before the callback runs, so
            // IsHidden is already false for each player the callback receives.
            List<PlayerFarming> restored = new List<PlayerFarming>();
            foreach (HiddenPlayer hidden in Hidden.Values)
            {
                RestoreSnapshot(hidden);
                if (hidden.Player != null) restored.Add(hidden.Player);
            }
            Hidden.Clear();
            if (spreadPlayer == null) return;
            foreach (PlayerFarming player in restored) spreadPlayer(player);
        }

        /// <summary>
        /// Hide removes the camera bone once. This repeats the removal for any hidden player whose
        /// bone is in the given camera's targets again.
        /// </summary>
        internal static void KeepHiddenOutOfCamera(CameraFollowTarget camera)
        {
            if (camera == null) return;
            foreach (HiddenPlayer hidden in Hidden.Values)
            {
                PlayerFarming player = hidden.Player;
                if (player != null && player.CameraBone != null && camera.Contains(player.CameraBone))
                    camera.RemoveTarget(player.CameraBone);
            }
        }

        // ----- DENY cooldown (Player lockout, timer-based) -----

        internal static void BlockDeniedInitiator(int playerSlot)
        {
            // Slots outside 0 to MAX_PLAYERS-1 are ignored. Blocking again overwrites the
            // deadline, which restarts the full 15 seconds.
            if (playerSlot < 0 || playerSlot >= Plugin.MAX_PLAYERS) return;
            // Unscaled time keeps the cooldown running at real-time speed whatever Time.timeScale
            // is.
            DeniedInitiatorCooldowns[playerSlot] = Time.unscaledTime + 15f;
            Plugin.Log.LogInfo($"[RoomVote] P{playerSlot + 1} cannot initiate another entry vote for " +
                "15 seconds after DENY.");
        }

        /// <summary>
        /// Returns true and fills <paramref name="remaining"/> if this player is
        /// still serving a DENY cooldown. Expired entries are cleaned up on read.
        /// </summary>
        internal static bool IsInitiatorBlocked(PlayerFarming player, out float remaining)
        {
            remaining = 0f;
            if (player == null) return false;
            float deadline;
            if (!DeniedInitiatorCooldowns.TryGetValue(player.playerID, out deadline)) return false;
            remaining = deadline - Time.unscaledTime;
            // Example: with a deadline of 100.0 and the time at 92.4, remaining is 7.6 and the
            // call returns true. Once the time passes 100.0 both entries are removed and the call
            // returns false.
            if (remaining <= 0f)
            {
                DeniedInitiatorCooldowns.Remove(player.playerID);
                NextCooldownLogAt.Remove(player.playerID);
                remaining = 0f;
                return false;
            }
            // Log at most ~1/s per player to keep the file readable while held.
            float nextLog;
            if (!NextCooldownLogAt.TryGetValue(player.playerID, out nextLog) || Time.unscaledTime >= nextLog)
            {
                // Throttle example: a check at 50.2 logs and sets the next log for 51.2, so checks
                // made every frame between those times stay silent.
                NextCooldownLogAt[player.playerID] = Time.unscaledTime + 1f;
                Plugin.Log.LogInfo($"[RoomVote] P{player.playerID + 1} entry-vote cooldown: {remaining:0.0}s " +
                    $"(other players may still initiate).");
            }
            return true;
        }

        /// <summary>
        /// Full restore, run after physics and state, that also re-enables renderers and resets the
        /// indicator. Components that Unity reports as null are skipped.
        /// </summary>
        private static void RestoreSnapshot(HiddenPlayer snapshot)
        {
            if (snapshot == null) return;
            RestorePhysicsAndState(snapshot);
            foreach (KeyValuePair<Renderer, bool> entry in snapshot.Renderers)
            {
                if (entry.Key != null) entry.Key.enabled = entry.Value;
            }
            // The indicator goes back to what IndicatorWasActive recorded at Hide.
            if (snapshot.Player != null && snapshot.Player.CoopIndicatorGoat != null)
                snapshot.Player.CoopIndicatorGoat.SetActive(snapshot.IndicatorWasActive);
        }

        /// <summary>
        /// Part of the restore shared by PrepareForApprovedTransition and RestoreSnapshot. It
        /// re-enables colliders and unlocks before writing the state, then puts back the saved lock
        /// flag.
        /// </summary>
        private static void RestorePhysicsAndState(HiddenPlayer snapshot)
        {
            if (snapshot == null) return;
            foreach (KeyValuePair<Collider2D, bool> entry in snapshot.Colliders)
            {
                if (entry.Key != null) entry.Key.enabled = entry.Value;
            }
            PlayerFarming player = snapshot.Player;
            if (player == null || player.state == null) return;
            player.state.LockStateChanges = false;
            StateMachine.State previous = snapshot.PreviousState;
            // A player recorded as InActive or Dead comes back Idle. For example, someone hidden
            // while Dead is restored to Idle and is not left dead.
            if (previous == StateMachine.State.InActive || previous == StateMachine.State.Dead)
                previous = StateMachine.State.Idle;
            player.state.CURRENT_STATE = previous;
            player.state.LockStateChanges = snapshot.PreviousStateLock;
        }

        private static void RemoveFromCamera(PlayerFarming player)
        {
            try
            {
                // Any exception while reaching the camera is swallowed, so hiding never fails just
                // because the camera cannot be reached.
                GameManager gm = GameManager.GetInstance();
                CameraFollowTarget cam = gm != null ? gm.CamFollowTarget : null;
                if (cam != null && player != null && player.CameraBone != null && cam.Contains(player.CameraBone))
                    cam.RemoveTarget(player.CameraBone);
            }
            catch { }
        }
    }

    internal static class TransitionVoteSkin
    {
        internal const string FileName = "vote_panel_cult.png";

        private static Sprite _panelSprite;
        private static bool _attempted;

        internal static Sprite GetPanelSprite()
        {
            // _attempted is set before loading, so a missing file or failed load is tried only
            // once. Every later call returns the cached result, including null.
            if (_attempted) return _panelSprite;
            _attempted = true;
            try
            {
                // The PNG is looked for next to the plugin assembly. A null directory becomes
                // empty, and Combine then gives only the file name.
                string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? string.Empty;
                string path = System.IO.Path.Combine(dir, FileName);
                if (!System.IO.File.Exists(path))
                {
                    Plugin.Log.LogWarning($"[RoomVote] Cult-style panel PNG not found: {path}");
                    return null;
                }
                Texture2D texture = Patches.LoadPNG(path);
                if (texture == null) return null;
                texture.name = "COTLMP Cult Vote Panel";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // The sprite covers the whole texture, with its pivot at the centre and 100 pixels
                // per unit.
                _panelSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                _panelSprite.name = "COTLMP Cult Vote Panel";
                Plugin.Log.LogInfo($"[RoomVote] Loaded Cult-style panel PNG {texture.width}x{texture.height}.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[RoomVote] Failed to load Cult-style panel PNG: {ex.Message}");
                _panelSprite = null;
            }
            return _panelSprite;
        }
    }
}
