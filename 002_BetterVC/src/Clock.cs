using Unity.Netcode;
using UnityEngine;

namespace BetterVC;

/// Every log line carries a timestamp so a debug log can be lined up against
/// logs from other players. [S..] is the network's server time (the most the
/// host's clock can be agreed on); [L..] is a local clock, good enough only
/// within a single log.
internal static class Clock
{
	/// <summary>
	/// Null at first, so the first stamp always logs which clock is in use.
	/// </summary>
	private static bool? lastWasNetwork;

	internal static string Stamp()
	{
		var manager = NetworkManager.Singleton;
		// Server time is used only while the NetworkManager is listening.
		bool network = manager != null && manager.IsListening;

		// Name the marker whenever the kind changes, so a reader always knows
		// which clock a line means, even when a log mixes both kinds.
		if (lastWasNetwork != network)
		{
			lastWasNetwork = network;
			Plugin.Debug(network
				? "[clock] log lines are now stamped [S...] with the network's server time (comparable across players' logs)"
				: "[clock] log lines are stamped [L...] with this machine's local time (not comparable across players' logs)");
		}

		if (!network)
			return $"[L{Time.realtimeSinceStartupAsDouble:F2}]";

		// manager cannot be null here, because network is only true for a non-null manager.
		return $"[S{manager!.ServerTime.Time:F2}]";
	}
}
