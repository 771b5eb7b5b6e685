using System;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BetterVC
{
    // Automatic transmit. The game makes you turn the walkie's button on and off by hand,
    // and the flag does not follow the walkie when it changes hands or falls off. This
    // drives the flag from two facts instead: someone is holding a powered-on walkie, and
    // this client owns that walkie.
    internal static class AutoTransmit
    {
        /// <summary>
        /// Null if the game renames the private field; Tick then turns automatic transmit off and
        /// warns once.
        /// </summary>
        private static readonly FieldInfo HolderField =
            AccessTools.Field(typeof(WalkieTalkie), "previousPlayerHeldBy");

        private static bool on;
        private static bool sending;

        // restarts the period of fast re-sends of the transmit state
        internal static void RequestBurst()
        {
            burstUntil = Time.unscaledTime + BurstDuration;
            // A zero deadline makes the next Tick re-send at once.
            nextAnnounce = 0f;
        }

        internal static bool Wanted
        {
            get { return on; }
        }

        // true only while SetLocalClientSpeaking is being called from here
        internal static bool Sending
        {
            get { return sending; }
        }

        // drops the state when the client goes back to the menu, so nothing remembered
        // from the last server leaks into the next one joined
        internal static void Reset()
        {
            on = false;
            sending = false;
            // -1 means "no count yet", so the first Tick after a reset is not taken as a join or
            // leave.
            lastPlayers = -1;
            nextAnnounce = 0f;
            burstUntil = 0f;
            everTransmitted = false;
            lastLanded = null;
            warnedOwner = false;
            warnedAnnounce = false;
        }

        private const float AnnounceInterval = 10f;
        private const float BurstInterval = 3f;     // fast re-sends while a player is joining or leaving
        private const float BurstDuration = 30f;    // how long after a join/leave to stay in fast mode

        private static float nextAnnounce;
        private static float burstUntil;
        private static bool everTransmitted;
        private static int lastPlayers = -1;
        private static bool? lastLanded;

        internal static void Tick()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            StartOfRound round = StartOfRound.Instance;
            GameNetcodeStuff.PlayerControllerB player = gm != null ? gm.localPlayerController : null;
            // Nothing to do on the menu or while the local player has not spawned.
            if (round == null || player == null)
            {
                return;
            }
            if (HolderField == null)
            {
                if (!warnedField)
                {
                    warnedField = true;
                    Plugin.Logger.LogWarning(Clock.Stamp() + " [auto] WalkieTalkie.previousPlayerHeldBy was not found (game changed?). " +
                        "Automatic transmit is off; the walkie must be used by hand.");
                }
                return;
            }
            int players = 0;
            foreach (GameNetcodeStuff.PlayerControllerB p in round.allPlayerScripts)
            {
                if (p != null && p.isPlayerControlled)
                {
                    players++;
                }
            }

            // A dead player never carries; that routes into the stop branch below, which lets go
            // of the transmit.
            WalkieTalkie carrier = player.isPlayerDead ? null
                : VoiceRouter.FindPoweredWalkie(player, out string off);

            // when the ship lands or leaves, re-send the transmit state for a while, so that a
            // player who was speaking at that moment does not stay flagged as talking on the
            // other clients until they go off and back on
            bool landedNow = round.shipHasLanded;
            // lastLanded is null on the first Tick, so the starting ship state triggers no burst.
            if (lastLanded.HasValue && lastLanded.Value != landedNow)
            {
                RequestBurst();
                Plugin.Debug($"{Clock.Stamp()} [auto] ship {(landedNow ? "landed" : "left")}; transmit state will be re-sent for {BurstDuration:F0}s");
                VoiceDiag.Event(landedNow ? "ship landed" : "ship left");
            }
            lastLanded = landedNow;

            float now = Time.unscaledTime;
            // With only this player in the lobby no one needs the periodic re-announce, although
            // starting and stopping still go through Send.
            bool others = players > 1;
            bool playersChanged = lastPlayers >= 0 && players != lastPlayers;
            if (playersChanged)
            {
                // someone joined or left: the late arrival has nothing and the leaver's state
                // is stale, so every client re-sends again and then keeps doing so for a while,
                // because the messages travel one leg at a time and the walkie can change hands
                // between the two (lag spike, new device); each client sends under its own flag,
                // so events other clients and the host are doing do not end the burst
                burstUntil = now + BurstDuration;
                nextAnnounce = 0f;
            }
            // Example: a join at time 100 gives re-sends every 3 s until 130, then every 10 s.
            float interval = now < burstUntil ? BurstInterval : AnnounceInterval;
            if (carrier != null)
            {
                // something else (game or another mod) cleared the client flag for the walkie this
                // player holds, so nobody around hears the beeps even though the player knows the
                // button press registered; hold it on so the press never "fails silently"
                player.holdingWalkieTalkie = true;
                // Sends whenever our wanted state or the game's flag has fallen off true, so a
                // flag cleared from outside is put back on the next frame.
                if (!on || !player.speakingToWalkieTalkie)
                {
                    // only *sending* is allowed to fail, because it might be our walkie being used
                    // together with another mod; checking the flag to decide whether to send again
                    // would turn a transient failure into something that can never fix itself, and
                    // every other mod switching this walkie off would also switch us off for good
                    Send(true, carrier, player, resend: on);
                    nextAnnounce = now + interval;
                }
                else if (others && now >= nextAnnounce)
                {
                    // periodically re-announce that we are transmitting: the beeps only go to
                    // clients that know the walkie is on, so anyone who joined (or cleared it by
                    // mistake) while we are transmitting hears nothing until this is sent again
                    Announce(true, carrier, player);
                    nextAnnounce = now + interval;
                    if (playersChanged)
                    {
                        Plugin.Debug($"{Clock.Stamp()} [auto] player count changed ({lastPlayers} -> {players}); transmit state re-sent " +
                            $"(and will repeat for {BurstDuration:F0}s) so new players see it");
                    }
                }
            }
            else
            {
                // Dead players are left alone: the game owns their flags.
                if (!player.isPlayerDead && player.holdingWalkieTalkie)
                {
                    player.holdingWalkieTalkie = false;
                }
                if (on)
                {
                    // The walkie just let go of may belong to someone else now, so the stop goes
                    // out through any walkie this client still owns.
                    Send(false, FindCarrier(player), player, resend: false);
                    nextAnnounce = now + interval;
                }
                else if (others && everTransmitted && now >= nextAnnounce)
                {
                    // periodic re-announce of "not transmitting" too, so nobody is left believing
                    // we still are (and so the others' displays do not stay wrong until we speak)
                    Announce(false, FindCarrier(player), player);
                    nextAnnounce = now + interval;
                }
            }
            lastPlayers = players;
        }

        // sends the speaking / not speaking state again without touching the holdingWalkieTalkie or
        // speakingToWalkieTalkie flags (they already match the desired state here, so there is
        // nothing to set and nothing to compare them against)
        private static void Announce(bool speaking, WalkieTalkie carrier, GameNetcodeStuff.PlayerControllerB local)
        {
            // the network side only takes this from the owner of the walkie, so only it may send
            if (carrier == null || !carrier.IsOwner)
            {
                return;
            }
            try
            {
                int id = (int)local.playerClientId;
                if (speaking)
                {
                    carrier.SetPlayerSpeakingOnWalkieTalkieServerRpc(id);
                }
                else
                {
                    carrier.UnsetPlayerSpeakingOnWalkieTalkieServerRpc(id);
                }
            }
            catch (Exception ex)
            {
                // Warns once per lobby; Reset clears the flag again.
                if (warnedAnnounce)
                {
                    return;
                }
                warnedAnnounce = true;
                Plugin.Logger.LogWarning(Clock.Stamp() + " [auto] could not re-send the transmit state (" + ex.Message +
                    "); other clients that missed the first message will not catch up");
            }
        }

        // a walkie this client owns, preferably the one it holds, for announcing that we stopped speaking
        private static WalkieTalkie FindCarrier(GameNetcodeStuff.PlayerControllerB local)
        {
            System.Collections.Generic.List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
            if (all == null)
            {
                return null;
            }
            WalkieTalkie any = null;
            for (int i = 0; i < all.Count; i++)
            {
                WalkieTalkie w = all[i];
                // only one you actually control, so the network side will accept it
                if (w == null || !w.IsOwner)
                {
                    continue;
                }
                if (w.playerHeldBy == local)
                {
                    return w; // the one this game client actually marked as carried
                }
                if (any == null)
                {
                    any = w; // a fallback only, because that mark can be stale or missing
                }
                // keep looking: another walkie we do control may match the mark instead
            }
            return any;
        }

        private static void Send(bool speaking, WalkieTalkie carrier, GameNetcodeStuff.PlayerControllerB local, bool resend)
        {
            // the network side only takes SetLocalClientSpeaking from the owner of that walkie
            if (carrier == null || !carrier.IsOwner)
            {
                // The warning is only for starting; after one success, warnedOwner is cleared so a
                // later loss of ownership warns again.
                if (speaking && !warnedOwner)
                {
                    warnedOwner = true;
                    Plugin.Logger.LogWarning(Clock.Stamp() + " [auto] this client does not own its walkie, so it cannot start transmitting yet (will retry)");
                }
                if (!speaking)
                {
                    // the game derives the beeps from speakingToWalkieTalkie, so clear it locally
                    // even though no stop message can be sent
                    local.speakingToWalkieTalkie = false;
                    // this flag goes with the walkie, so if the walkie we were using cannot carry a
                    // message we cannot turn ourselves off either; forgetting this would leave the
                    // beeps playing after power-off
                    on = false;
                    Plugin.Logger.LogWarning(Clock.Stamp() + " [auto] no walkie to send the stop message through; cleared the flag locally only");
                }
                return;
            }
            warnedOwner = false;
            try
            {
                // the network code derives who is speaking from this field, not from the capture
                // device argument, so it has to be set first; the stop RPC checks it with ==, which
                // Unity overloads for dead players, so those get false from the comparison instead
                // of the missing-reference exception a real network call would give
                HolderField.SetValue(carrier, local);
                // && binds tighter than ||, so this reads as resend || (speaking && already
                // speaking).
                if (resend || speaking && local.speakingToWalkieTalkie)
                {
                    // continuing with the same state: the game only sends a message when this flag
                    // actually changes, so the state it already held has to be toggled away first
                    // (only somebody else's state can have drifted, because this clause sends nothing
                    // and so only runs when the flag already reads this way; toggling it away is at
                    // the same time what makes the true branch necessary, because otherwise that
                    // condition would be false for this client forever and the re-send would never run)
                    local.speakingToWalkieTalkie = !speaking;
                }
                // marks the call as coming from here for as long as it runs
                sending = true;
                carrier.SetLocalClientSpeaking(speaking);
            }
            finally
            {
                sending = false;
            }
            // An exception above skips this part, so on keeps its old value and the next Tick
            // tries again.
            if (on != speaking)
            {
                Plugin.Debug($"{Clock.Stamp()} [auto] " + (speaking ? "now transmitting (powered walkie carried)" : "stopped transmitting (no powered walkie)"));
            }
            on = speaking;
            if (speaking)
            {
                everTransmitted = true;
            }
            // no state message is sent from here: the game sends one on its own when speaking changes
        }

        private static bool warnedOwner;
        private static bool warnedField;
        private static bool warnedAnnounce;
    }
}
