/*
 * Prefixes on the walkie's start and end transmission SFX senders skip the original when
 * TransmitSfx reports that this player's last announced state already matches. The per-player map
 * is cleared whenever StartOfRound.Instance becomes a different object.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BetterVC.Patches
{
    /// <summary>
    /// Suppresses a transmit start or end chirp that repeats the state last announced for the
    /// same player within the current round.
    /// </summary>
    internal static class TransmitSfx
    {
        private static readonly Dictionary<int, bool> LastAnnounced = new Dictionary<int, bool>();
        private static object lastRound;

        internal static bool IsRepeat(int playerId, bool speaking)
        {
            // The round is compared by reference, so a new StartOfRound instance clears every
            // entry.
            object round = StartOfRound.Instance;
            if (round != lastRound)
            {
                LastAnnounced.Clear();
                lastRound = round;
            }

            // The state is recorded even on a repeat. For example, start, start, end for one
            // player returns false, true, false, so only the second start is skipped.
            bool repeat = LastAnnounced.TryGetValue(playerId, out bool announced) && announced == speaking;
            LastAnnounced[playerId] = speaking;
            return repeat;
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "SendWalkieTalkieStartTransmissionSFX")]
    internal static class WalkieStartSfxPatch
    {
        [HarmonyPrefix]
        static bool Prefix(int playerId)
        {
            return !TransmitSfx.IsRepeat(playerId, true);
        }
    }

    [HarmonyPatch(typeof(WalkieTalkie), "SendWalkieTalkieEndTransmissionSFX")]
    internal static class WalkieEndSfxPatch
    {
        [HarmonyPrefix]
        static bool Prefix(int playerId)
        {
            return !TransmitSfx.IsRepeat(playerId, false);
        }
    }
}
