using Unity.Netcode;
using UnityEngine;

namespace BetterVC
{
    // One time base for everything this mod logs.
    //
    // Each machine's own clock starts at a different moment, so local timestamps cannot be
    // compared between players' logs. When a game is running the network's server time is
    // used instead, because the server publishes it and every client's copy tracks it.
    // Outside a game there is nothing to compare anyway, so local time is used there.
    internal static class Clock
    {
        private static bool? lastWasNetwork;

        internal static string Stamp()
        {
            NetworkManager net = NetworkManager.Singleton;
            // IsListening is true on host and clients while connected, so the stamp switches to
            // server time as soon as a session starts.
            bool network = net != null && net.IsListening;
            // Logs only when the time base changes, not on every stamp.
            if (lastWasNetwork != network)
            {
                lastWasNetwork = network;
                Plugin.Debug(network
                    ? "[clock] log lines are now stamped [S...] with the network's server time (comparable across players' logs)"
                    : "[clock] log lines are stamped [L...] with this machine's local time (not comparable across players' logs)");
            }
            return network
                ? "[S" + net.ServerTime.Time.ToString("F2") + "]"
                : "[L" + Time.realtimeSinceStartupAsDouble.ToString("F2") + "]";
        }
    }
}
