using System.Collections.Generic;
using UnityEngine;

namespace BetterVC;

/// What the game's audio does while its window is not in front, as chosen in
/// OutOfFocusAudioBehavior.
internal static class FocusAudio
{
	/// The fade in and out takes this many seconds.
	private const float RampSeconds = 0.15f;

	/// <summary>
	/// 1 is full volume and 0 is muted.
	/// </summary>
	private static float factor = 1f;
	private static bool lastMute;

	/// <summary>
	/// True during the fade as well as while fully muted.
	/// </summary>
	internal static bool Active => factor < 1f;

	/// For the AudioListener: whole-window factor, or just what is left over of
	/// the muting that is done per source.
	internal static float ListenerFactor => UsesListener() ? factor : 1f;
	/// <summary>
	/// Exactly one of ListenerFactor and SourceFactor carries the factor while the other stays 1,
	/// so muting is never applied twice.
	/// </summary>
	internal static float SourceFactor => UsesListener() ? 1f : factor;

	/// Moves the factor toward 0 while the window is out of focus and muting is
	/// on, toward 1 otherwise.
	internal static void Step(float dt)
	{
		bool muted = Plugin.OutOfFocusAudioBehavior.Value != OutOfFocusAudio.Off && !Application.isFocused;
		// A full fade takes 0.15s. At 60 fps each step is about 0.11, so about 9 frames.
		factor = Mathf.MoveTowards(factor, muted ? 0f : 1f, dt / RampSeconds);

		if (muted != lastMute)
		{
			lastMute = muted;
			if (muted)
				Plugin.Logger.LogInfo(
					$"{Clock.Stamp()} [focus] window lost focus: muting ({Plugin.OutOfFocusAudioBehavior.Value}, {(UsesListener() ? "whole mix" : "per source")})");
			else
			{
				Plugin.Logger.LogInfo(
					$"{Clock.Stamp()} [focus] window back in front: unmuting (the volume was rewritten by the game or a mod {Spectator.ListenerRewrites} time(s) while muted)");
				// The counter is reset so the next report covers only the next out-of-focus
				// stretch.
				Spectator.ListenerRewrites = 0;
			}
		}
	}

	internal static void Reset() => factor = 1f;

	private static bool Spectating()
	{
		var local = Routing.GetLocal();
		return local != null && local.isPlayerDead;
	}

	private static bool UsesListener()
	{
		switch (Plugin.OutOfFocusAudioBehavior.Value)
		{
			case OutOfFocusAudio.MuteAll:
				return true;

			// A living player cannot hear the spectators, so everything is muted.
			case OutOfFocusAudio.MuteAllButSpectators:
				return !Spectating();

			default:
				return false;
		}
	}

	/// Only for the MuteAllButPlayers and MuteAllButSpectators modes: the voice
	/// AudioSources of the other players that stay audible with the window out
	/// of focus.
	internal static void CollectExempt(HashSet<AudioSource> into)
	{
		var mode = Plugin.OutOfFocusAudioBehavior.Value;
		// These modes mute through the listener or not at all, so no source needs an exemption.
		if (mode == OutOfFocusAudio.Off || mode == OutOfFocusAudio.MuteAll) return;

		var round = StartOfRound.Instance;
		if (round == null) return;

		// Only a spectator keeps hearing the other spectators.
		bool spectating = Spectating();
		if (mode == OutOfFocusAudio.MuteAllButSpectators && !spectating) return;

		var local = Routing.GetLocal();

		foreach (var player in round.allPlayerScripts)
		{
			// The local player's own voice source is never exempted.
			if (player == null || player == local)
				continue;
			if (mode == OutOfFocusAudio.MuteAllButSpectators && !player.isPlayerDead)
				continue;

			var source = player.currentVoiceChatAudioSource;
			if (source != null)
				into.Add(source);
		}
	}
}
