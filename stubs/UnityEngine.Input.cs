// Stand-in for Unity's Input System (UnityEngine.InputSystem): named actions in a global asset,
// pressed and released by the host's part (Press/Release); no devices.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private int triggeredFrame = -1;
        private bool pressed;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            this.binding = binding;
        }

        public InputAction(string name, InputActionType type, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
            : this(name, binding)
        {
            this.type = type;
        }

        private object currentValue;

        public InputActionType type { get; } = InputActionType.Value;

        /// <summary>The control's current value (for a stick or the mouse delta, a Vector2).</summary>
        public TValue ReadValue<TValue>() where TValue : struct => currentValue is TValue v ? v : default;

        /// <summary>The host's part: the control now reads this value.</summary>
        public void SetValue<TValue>(TValue value) where TValue : struct => currentValue = value;

        public void Dispose() => enabled = false;

        public string name { get; }
        public string binding { get; set; }
        public bool enabled { get; private set; } = true;

        /// <summary>True in the frame after the one the action was pressed in.</summary>
        public bool triggered => triggeredFrame == Time.frameCount;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public bool IsPressed() => pressed;

        public bool WasPressedThisFrame() => triggered;

        public void Enable()
        {
            enabled = true;
            InputSystem.enabledActions.Add(this);
        }

        public void Disable() => enabled = false;

        /// <summary>The host's part: the player presses the action's binding.</summary>
        public void Press()
        {
            pressed = true;
            triggeredFrame = Time.frameCount + 1;
            started?.Invoke(new CallbackContext(this));
            performed?.Invoke(new CallbackContext(this));
        }

        /// <summary>The host's part: the player releases the action's binding.</summary>
        public void Release()
        {
            pressed = false;
            canceled?.Invoke(new CallbackContext(this));
        }

        public struct CallbackContext
        {
            public CallbackContext(InputAction action) => this.action = action;

            public InputAction action { get; }
            public bool performed => action != null && action.IsPressed();
            public bool started => performed;
            public bool canceled => action != null && !action.IsPressed();

            public bool ReadValueAsButton() => performed;
        }
    }

    public enum InputActionType { Value, Button, PassThrough }

    public class InputActionAsset
    {
        private readonly List<InputAction> actions = new List<InputAction>();

        public InputAction AddAction(string name, string binding = null)
        {
            var action = FindAction(name) ?? new InputAction(name, binding);
            if (!actions.Contains(action)) actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}'");
            return found;
        }
    }

    public static class InputSystem
    {
        /// <summary>The project-wide actions, with the game's "PingScan".</summary>
        public static InputActionAsset actions { get; set; } = CreateActions();

        internal static readonly HashSet<InputAction> enabledActions = new HashSet<InputAction>();

        /// <summary>The actions enabled through Enable that are still enabled.</summary>
        public static List<InputAction> ListEnabledActions() => enabledActions.Where(a => a.enabled).ToList();

        private static InputActionAsset CreateActions()
        {
            var asset = new InputActionAsset();
            asset.AddAction("PingScan", "<Mouse>/rightButton");
            return asset;
        }
    }
}
