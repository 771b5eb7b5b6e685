using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace moveposters
{
    /// <summary>
    /// Runs the overlay's update once per frame, after other scripts have run.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class PosterOverlayDriver : MonoBehaviour
    {
        /// <summary>
        /// An execution order of 10000 makes this LateUpdate run after those with a lower order.
        /// </summary>
        private void LateUpdate()
        {
            PosterOverlay.Tick();
        }
    }
}
