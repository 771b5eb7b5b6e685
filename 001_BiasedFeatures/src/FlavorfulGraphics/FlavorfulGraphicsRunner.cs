using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>Ticks <see cref="FlavorfulGraphics"/> late in every frame.</summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class FlavorfulGraphicsRunner : MonoBehaviour
    {
        /// <summary>
        /// Order 10000 places this LateUpdate after scripts with a lower order.
        /// </summary>
        private void LateUpdate()
        {
            FlavorfulGraphics.Tick();
        }
    }
}
