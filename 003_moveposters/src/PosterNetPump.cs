/*
 * Drives the network and content timers with unscaled frame time and polls storage, once per
 * frame.
 */
using UnityEngine;

namespace moveposters
{
    internal sealed class PosterNetPump : MonoBehaviour
    {
        private void Update()
        {
            float delta = Time.unscaledDeltaTime;

            PosterNet.Tick(delta);
            PosterContent.Tick(delta);
            PosterStorage.Poll();
        }
    }
}
