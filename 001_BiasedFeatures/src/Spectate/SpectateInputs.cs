using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace BiasedFeatures.Spectate
{
    // The spectate key, bound through the input-utils mod so players can rebind it.
    internal sealed class SpectateInputs : LcInputActions
    {
        // Created on first use; FirstPersonSpectate.Enable reads it before the first tick.
        internal static SpectateInputs Instance { get; } = new SpectateInputs();

        // Switches the first person view on and off while spectating.
        [InputAction("<Keyboard>/v", Name = "Toggle first person spectate")]
        public InputAction ToggleFirstPerson { get; set; }
    }
}
