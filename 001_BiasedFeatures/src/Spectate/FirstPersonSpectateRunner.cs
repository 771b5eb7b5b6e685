using UnityEngine;

namespace BiasedFeatures.Spectate
{
    // Ticks the first person spectate view.
    internal sealed class FirstPersonSpectateRunner : MonoBehaviour
    {
        // Runs after every Update of the frame, once the game has placed the players.
        private void LateUpdate() => FirstPersonSpectate.Tick();
    }
}
