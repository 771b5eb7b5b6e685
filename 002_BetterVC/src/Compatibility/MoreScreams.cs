using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BetterVC.Compatibility;

/// MoreScreams keeps a dead player's voice going for a few seconds after death. The death tone a
/// walkie broadcasts for that player would cut into it, so the tone is held back until MoreScreams
/// lets the voice go, then broadcast. Without MoreScreams nothing is held.
internal static class MoreScreams
{
	private const string Guid = "egeadam.MoreScreams";

	private sealed class Held
	{
		public WalkieTalkie Walkie;
		public AudioClip Sfx;
		public int FromPlayerId;
		public float At;
	}

	/// <summary>
	/// In the order they were held back, so they are broadcast in that order.
	/// </summary>
	private static readonly List<Held> Pending = new();
	/// <summary>
	/// True while a held-back tone is broadcast, so HoldBack lets it through.
	/// </summary>
	private static bool releasing;

	/// True when the broadcast of sfx from this player is to wait: only a dead player's broadcast
	/// (the death tone), and only while MoreScreams still plays their voice.
	internal static bool HoldBack(WalkieTalkie walkie, AudioClip sfx, int fromPlayerId)
	{
		if (releasing || !TryGetDelay(out float delay) || delay <= 0f) return false;

		var round = StartOfRound.Instance;
		if (round == null || fromPlayerId < 0 || fromPlayerId >= round.allPlayerScripts.Length) return false;
		var player = round.allPlayerScripts[fromPlayerId];
		if (player == null || !player.isPlayerDead) return false;

		Pending.Add(new Held { Walkie = walkie, Sfx = sfx, FromPlayerId = fromPlayerId, At = Time.unscaledTime + delay });
		Plugin.Logger.LogInfo($"{Clock.Stamp()} [compat] {player.playerUsername}'s death tone held back {delay:F1}s while MoreScreams plays their voice");
		return true;
	}

	/// Broadcasts every held-back tone whose time has come.
	internal static void Tick()
	{
		if (Pending.Count == 0) return;

		float now = Time.unscaledTime;
		for (int i = 0; i < Pending.Count; i++)
		{
			Held held = Pending[i];
			if (now < held.At) continue;
			Pending.RemoveAt(i--);
			// A walkie destroyed meanwhile has nothing to broadcast from.
			if (held.Walkie == null) continue;
			releasing = true;
			try { held.Walkie.BroadcastSFXFromWalkieTalkie(held.Sfx, held.FromPlayerId); }
			finally { releasing = false; }
		}
	}

	internal static void Reset() => Pending.Clear();

	/// MoreScreams' own setting: how long a dead player's voice is still heard.
	private static bool TryGetDelay(out float delay)
	{
		delay = 0f;
		if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return false;
		if (!info.Instance.Config.TryGetEntry<float>("General", "ShutUpAfter", out var entry)) return false;
		delay = entry.Value;
		return true;
	}
}
