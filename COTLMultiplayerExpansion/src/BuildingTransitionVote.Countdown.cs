using UnityEngine;

namespace COTLMultiplayerExpansion
{
    internal sealed partial class BuildingTransitionVote
    {
        /// <summary>
        /// The countdown runs faster the more players have entered: x1 while only the initiator is
        /// in, half a step more for each further player.
        /// </summary>
        private float GetCountdownSpeed()
        {
            return 1f + 0.5f * Mathf.Max(0, CountActiveVotes(_enteredPlayers) - 1);
        }

        /// <summary>
        /// Runs the open vote each frame: reads DENY, counts down in unscaled time and resolves the
        /// vote when the timer runs out.
        /// </summary>
        private void Update()
        {
            if (!_active)
                return;
            PollDenyInputs();
            if (!_active)
                return;
            _remaining -= Time.unscaledDeltaTime * GetCountdownSpeed();
            RefreshVoteUI();
            if (_remaining <= 0f)
                ResolveTimedVote();
        }
    }
}
