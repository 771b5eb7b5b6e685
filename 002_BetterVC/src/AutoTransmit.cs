using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BetterVC;

/// Transmits on its own while the local player carries a powered-on walkie and
/// stops when they no longer do, so nobody has to use the walkie by hand. The
/// state is re-sent for a while after the ship lands or leaves, after a player
/// joins and after each change, so clients that missed the first message
/// catch up; while nothing happens it is re-sent about once every 20 seconds.
internal static class AutoTransmit
{
	/// <summary>
	/// Null when the game has no such field. Available is then false and Tick returns early.
	/// </summary>
	private static readonly FieldInfo? HolderField = AccessTools.Field(typeof(WalkieTalkie), "previousPlayerHeldBy");

	private const float AnnounceInterval = 20f;
	private const float EventJitter = 1.5f;
	/// <summary>
	/// Two state sends further apart than this reset the limit.
	/// </summary>
	private const float StateCalm = 5f;
	private const float MaxStateGap = 10f;
	/// <summary>
	/// This many quick sends in a row go out without any gap before the limit starts.
	/// </summary>
	private const int FreeStateSends = 4;
	/// <summary>
	/// A new desired state must last this long before it is sent.
	/// </summary>
	private const float SettleSeconds = 0.3f;

	/// <summary>
	/// Delays in seconds between re-sends, each plus up to 1s of jitter. This one covers 72s in
	/// total, the ship one 22s and the change one 11s.
	/// </summary>
	private static readonly float[] JoinSchedule = { 1f, 2f, 3f, 4f, 6f, 8f, 12f, 16f, 20f };
	private static readonly float[] ShipSchedule = { 1f, 3f, 6f, 12f };
	private static readonly float[] ChangeSchedule = { 3f, 8f };

	private static bool on;
	private static bool sending;
	/// <summary>
	/// -1 means no count yet, so the first tick is never taken for a join.
	/// </summary>
	private static int lastPlayers = -1;
	/// <summary>
	/// Null on the first tick, so the first reading is never taken for a landing or a leave.
	/// </summary>
	private static bool? lastLanded;
	private static bool everTransmitted;
	private static bool warnedOwner;
	private static bool warnedField;
	private static bool warnedAnnounce;
	private static float nextAnnounce;
	private static float[]? schedule;
	private static int scheduleStep;
	private static float flagResendAt = -1f;
	/// <summary>
	/// Far in the past, so the first send is never counted as a quick one.
	/// </summary>
	private static float lastStateSend = -1000f;
	private static float stateGap;
	private static int quickStateSends;
	private static bool lastDesired;
	private static float desiredSince;
	private static bool warnedFlapping;
	private static bool warnedSend;

	internal static bool Available => HolderField != null;
	internal static bool Wanted => on;
	internal static bool Sending => sending;

	private enum SendResult { Skipped, Sent, Failed }

	/// <summary>
	/// warnedField is not cleared. HolderField is looked up only once, so its outcome cannot
	/// change.
	/// </summary>
	internal static void Reset()
	{
		on = false;
		sending = false;
		lastPlayers = -1;
		lastLanded = null;
		everTransmitted = false;
		nextAnnounce = 0;
		schedule = null;
		scheduleStep = 0;
		warnedOwner = false;
		warnedAnnounce = false;
		flagResendAt = -1f;
		lastStateSend = -1000f;
		stateGap = 0f;
		quickStateSends = 0;
		lastDesired = false;
		desiredSince = 0f;
		warnedFlapping = false;
		warnedSend = false;
	}

	/// <summary>
	/// The powered-on walkie this player carries: in the item-only slot, in one
	/// of the item slots, or any walkie held by this player and not by an enemy.
	/// </summary>
	internal static WalkieTalkie? FindPoweredWalkie(PlayerControllerB player)
	{
		// The order is the item-only slot, then the item slots, then any walkie in the game held
		// by this player.
		if (player == null) return null;

		if (player.ItemOnlySlot is WalkieTalkie pocket && pocket != null && pocket.isBeingUsed)
			return pocket;

		var slots = player.ItemSlots;
		if (slots != null)
		{
			for (int i = 0; i < slots.Length; i++)
			{
				if (slots[i] is WalkieTalkie walkie && walkie != null && walkie.isBeingUsed)
					return walkie;
			}
		}

		var walkies = WalkieTalkie.allWalkieTalkies;
		if (walkies != null)
		{
			for (int i = 0; i < walkies.Count; i++)
			{
				var walkie = walkies[i];
				if (walkie == null || !walkie.isBeingUsed) continue;
				if (walkie.playerHeldBy != player) continue;
				// Skips a walkie whose playerHeldBy still names this player while an enemy holds
				// it.
				if (walkie.isHeldByEnemy) continue;
				return walkie;
			}
		}

		return null;
	}

	internal static bool HasPoweredWalkie(PlayerControllerB player) => FindPoweredWalkie(player) != null;

	private static float Total(float[] steps)
	{
		float sum = 0f;
		for (int i = 0; i < steps.Length; i++) sum += steps[i];
		return sum;
	}

	/// <summary>
	/// Where the schedule is right now: the steps left until its last one runs
	/// (a finished schedule says nothing is to come, even if its last step is
	/// not zero).
	/// </summary>
	private static float Remaining(float[]? steps, int from)
	{
		if (steps == null) return 0f;

		float sum = 0f;
		for (int i = from; i < steps.Length; i++) sum += steps[i];
		return sum;
	}

	private static void BeginSchedule(float[] steps, bool sendSoon)
	{
		// The same event happening again (a second ship leave) restarts the
		// schedule, but never from the beginning of a schedule that covers
		// at least as much: that is how back-to-back events add up to one
		// burst instead of growing without end.
		if (schedule == steps && scheduleStep == 0) return;

		// For example, with JoinSchedule at step 2 there are 69s left, which is more than
		// ShipSchedule's 22s. The join burst is kept and only the next send is brought forward.
		if (schedule != null && Remaining(schedule, scheduleStep) > Total(steps))
		{
			if (sendSoon) SendSoon();
			return;
		}

		schedule = steps;
		scheduleStep = 0;

		if (sendSoon) SendSoon();
	}

	// Brings the next re-send forward to at most EventJitter seconds from now.
	private static void SendSoon()
	{
		float now = Time.unscaledTime;
		float soon = now + UnityEngine.Random.Range(0.1f, EventJitter);

		// Also moves a next send that lies in the past, but an earlier pending one is kept.
		if (nextAnnounce < now || nextAnnounce > soon) nextAnnounce = soon;
	}

	private static bool StateSendAllowed(float now) => now - lastStateSend >= stateGap;

	/// <summary>
	/// A flag change every StateCalm seconds or slower (past the current gap) is a real start or stop.
	/// Faster changes are something wiping the state - each start sent then gets
	/// wiped again, for as long as that lasts - so they are limited to one every
	/// MaxStateGap seconds. The limit drops back once the state sits still, which
	/// cannot happen while the wipes continue (they restart their own waiting).
	/// </summary>
	private static void NoteStateSend(float now)
	{
		if (now - lastStateSend < StateCalm + stateGap)
		{
			quickStateSends++;
			// Gap after each quick send: the first 4 get 0s, then 1, 2, 4, 8, and after that the
			// 10s cap.
			stateGap = quickStateSends <= FreeStateSends ? 0f : Mathf.Min(stateGap <= 0f ? 1f : stateGap * 2f, MaxStateGap);
			if (stateGap >= MaxStateGap && !warnedFlapping)
			{
				warnedFlapping = true;
				Plugin.Logger.LogWarning(
					$"{Clock.Stamp()} [auto] the transmit state keeps changing (something may be clearing it over and over); starts and stops are now limited to one every {MaxStateGap:F0}s until it settles");
			}
		}
		else
		{
			quickStateSends = 0;
			stateGap = 0f;
		}

		lastStateSend = now;
	}

	// The next regular check: the current schedule's next step, or the spread
	// one that runs every AnnounceInterval seconds while nothing is happening.
	private static float NextDelay()
	{
		if (schedule != null && scheduleStep < schedule.Length)
			return schedule[scheduleStep++] + UnityEngine.Random.Range(0f, 1f);

		schedule = null;
		scheduleStep = 0;
		return AnnounceInterval + UnityEngine.Random.Range(0f, 3f);
	}

	internal static void Tick()
	{
		GameNetworkManager gnm = GameNetworkManager.Instance;
		StartOfRound round = StartOfRound.Instance;
		PlayerControllerB? local = (gnm != null) ? gnm.localPlayerController : null;
		if (round == null || local == null) return;

		if (HolderField == null)
		{
			if (!warnedField)
			{
				warnedField = true;
				Plugin.Logger.LogWarning(
					$"{Clock.Stamp()} [auto] WalkieTalkie.previousPlayerHeldBy was not found (game changed?). Automatic transmit is off; the walkie must be used by hand.");
			}
			return;
		}

		// The desired state: transmitting while alive with a powered walkie.
		int players = 0;
		// Dead players are counted too, so a death does not lower the count. Only a rise starts
		// the join schedule.
		foreach (var p in round.allPlayerScripts) if (p != null && (p.isPlayerControlled || p.isPlayerDead)) players++;
		// A dead local player never wants to transmit.
		var carried = local.isPlayerDead ? null : FindPoweredWalkie(local);
		bool desired = carried != null;

		// A change of the desired state only counts once it has lasted
		// SettleSeconds, so a brief flip does not cost a network message.
		float now = Time.unscaledTime;
		if (desired != lastDesired)
		{
			lastDesired = desired;
			desiredSince = now;
		}

		bool settled = now - desiredSince >= SettleSeconds;

		bool landedState = round.shipHasLanded;
		if (lastLanded.HasValue && lastLanded.Value != landedState)
		{
			BeginSchedule(ShipSchedule, sendSoon: true);
			Plugin.Logger.LogInfo(
				$"{Clock.Stamp()} [auto] ship {(landedState ? "landed" : "left")}; transmit state will be re-sent over the next {Total(ShipSchedule):F0}s");
		}
		lastLanded = landedState;
		// Only a growing count counts as a join. A leave triggers nothing.
		if (lastPlayers >= 0 && players > lastPlayers)
		{
			BeginSchedule(JoinSchedule, sendSoon: true);
			Plugin.Logger.LogInfo(
				$"{Clock.Stamp()} [auto] player count changed ({lastPlayers} -> {players}); transmit state will be re-sent over the next {Total(JoinSchedule):F0}s so the new player sees it");
		}
		// Re-sends are skipped while alone, since no other client would receive them.
		bool multiplayer = players > 1;

		if (carried != null)
		{
			if (!local.holdingWalkieTalkie) local.holdingWalkieTalkie = true;

			// Transmitting, but the flag was cleared by something else: after a
			// short random wait the start is sent again.
			bool flagLost = on && !local.speakingToWalkieTalkie;
			// A lost flag skips the settle wait because the desired state did not change. Only the
			// short random grace applies.
			if (!on || flagLost)
			{
				bool resendGraceUp = true;
				if (flagLost)
				{
					// -1 means no grace is pending. It is set once per loss, so the wait is not
					// pushed back every frame.
					if (flagResendAt < 0f) flagResendAt = now + UnityEngine.Random.Range(0.1f, EventJitter);
					resendGraceUp = now >= flagResendAt;
				}

				if (resendGraceUp && (flagLost || settled) && StateSendAllowed(now))
				{
					flagResendAt = -1f;

					var sent = Send(speaking: true, carrier: carried, local!, resend: on);
					// A Skipped send does not count toward the rate limit, but a Failed one does.
					if (sent != SendResult.Skipped) NoteStateSend(now);
					if (sent == SendResult.Sent)
					{
						// After a real change the change schedule re-sends it at about 3s and then
						// about 8s.
						BeginSchedule(ChangeSchedule, sendSoon: false);
						nextAnnounce = now + NextDelay();
					}
				}
			}
			else
			{
				flagResendAt = -1f;
				if (multiplayer && now >= nextAnnounce)
				{
					Announce(speaking: true, carried, local!);
					nextAnnounce = now + NextDelay();
				}
			}
		}
		else
		{
			flagResendAt = -1f;
			if (on)
			{
				if (settled && StateSendAllowed(now))
				{
					// Sent through any owned walkie, since the local player no longer carries a
					// powered one.
					var sent = Send(speaking: false, carrier: FindCarrier(local!), local!, resend: false);
					if (sent != SendResult.Skipped) NoteStateSend(now);
					if (sent == SendResult.Sent)
					{
						BeginSchedule(ChangeSchedule, sendSoon: false);
						nextAnnounce = now + NextDelay();
					}
				}
			}
			else if (multiplayer && everTransmitted && now >= nextAnnounce)
			{
				Announce(speaking: false, FindCarrier(local!), local!);
				nextAnnounce = now + NextDelay();
			}
		}

		lastPlayers = players;
	}

	// Re-sends the current state through the server, so clients that missed
	// it catch up. Only possible through a walkie this client owns.
	private static void Announce(bool speaking, WalkieTalkie? carrier, PlayerControllerB local)
	{
		// Without ownership of the carrier nothing is sent and no warning is given.
		if (carrier == null || !carrier.IsOwner) return;

		try
		{
			int id = (int)local.playerClientId;
			if (speaking) carrier.SetPlayerSpeakingOnWalkieTalkieServerRpc(id);
			else carrier.UnsetPlayerSpeakingOnWalkieTalkieServerRpc(id);
		}
		catch (Exception e)
		{
			if (warnedAnnounce) return;
			warnedAnnounce = true;
			Plugin.Logger.LogWarning($"{Clock.Stamp()} [auto] could not re-send the transmit state ({e.Message}); other clients that missed the first message will not catch up");
		}
	}

	// A walkie this client can send a state through: an owned walkie held by
	// the local player, else the first owned walkie at all.
	private static WalkieTalkie? FindCarrier(PlayerControllerB local)
	{
		var walkies = WalkieTalkie.allWalkieTalkies;
		if (walkies == null) return null;

		WalkieTalkie? fallback = null;
		for (int i = 0; i < walkies.Count; i++)
		{
			var walkie = walkies[i];
			if (walkie == null || !walkie.IsOwner) continue;
			if (walkie.playerHeldBy == local) return walkie;
			if (fallback == null) fallback = walkie;
		}
		return fallback;
	}

	// Sends the state the same way the game does when the walkie is used by
	// hand. 'resend' forces the message to go out although the local flag
	// already seems to be set.
	private static SendResult Send(bool speaking, WalkieTalkie? carrier, PlayerControllerB local, bool resend)
	{
		if (carrier == null || !carrier.IsOwner)
		{
			if (speaking && !warnedOwner)
			{
				warnedOwner = true;
				Plugin.Logger.LogWarning(
					$"{Clock.Stamp()} [auto] this client does not own its walkie, so it cannot start transmitting yet (will retry)");
			}

			// A stop without a walkie to send it through is at least applied
			// locally.
			if (!speaking)
			{
				// Clearing on here stops Tick from retrying a stop that has no walkie to go
				// through.
				local.speakingToWalkieTalkie = false;
				on = false;
				if (!Routing.LobbyClosing())
					Plugin.Logger.LogWarning(
						$"{Clock.Stamp()} [auto] no walkie to send the stop message through; cleared the flag locally only");
			}

			return SendResult.Skipped;
		}
		warnedOwner = false;

		try
		{
			HolderField!.SetValue(carrier, local);
			// Make the local flag differ from the requested state, so the
			// call below goes through.
			if (resend || speaking && local.speakingToWalkieTalkie)
				local.speakingToWalkieTalkie = !speaking;
			// Sending is exposed through the Sending property while the game's call runs. The
			// finally block clears it even when the call throws.
			sending = true;
			carrier.SetLocalClientSpeaking(speaking);
		}
		catch (Exception e)
		{
			if (!warnedSend)
			{
				warnedSend = true;
				Plugin.Logger.LogWarning($"{Clock.Stamp()} [auto] could not send the transmit state ({e.Message}); will retry");
			}
			return SendResult.Failed;
		}
		finally
		{
			sending = false;
		}

		// Logs real starts and stops only, not re-sends of an unchanged state.
		if (on != speaking)
			Plugin.Logger.LogInfo($"{Clock.Stamp()} [auto] {(speaking ? "now transmitting (powered walkie carried)" : "stopped transmitting (no powered walkie)")}");
		on = speaking;
		if (speaking) everTransmitted = true;
		return SendResult.Sent;
	}
}
