// Stand-in for the Unity Input System: InputAction, InputActionMap and their set-up extensions.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Button = 1,
        PassThrough = 2
    }

    public sealed class InputAction
    {
        internal readonly InputActionType type;
        internal readonly List<string> bindings = new List<string>();
        internal InputActionMap map;

        public InputAction(string name, InputActionType type) { this.type = type; }

        /// <summary>
        /// PassThrough: raised on every value change of a bound control; Button: when a bound
        /// control goes past its press point.
        /// </summary>
        public event Action<CallbackContext> performed;

        /// <summary>The controls of the added devices (within the map's devices) that the bindings name.</summary>
        public ReadOnlyArray<InputControl> controls =>
            InputSystem.devices.SelectMany(d => d.Descendants()).Where(Binds).ToArray();

        public void Enable()
        {
            if (!InputSystem.enabledActions.Contains(this)) InputSystem.enabledActions.Add(this);
        }

        public void Disable() => InputSystem.enabledActions.Remove(this);

        internal bool Binds(InputControl c) =>
            (map?.devices == null || map.devices.Value.Contains(c.device)) &&
            bindings.Exists(b => InputSystem.Matches(b, c));

        internal void Perform(InputControl c, object value, double time) =>
            performed?.Invoke(new CallbackContext(c, value, time));

        public struct CallbackContext
        {
            readonly object value;

            internal CallbackContext(InputControl control, object value, double time)
            {
                this.control = control;
                this.value = value;
                this.time = time;
            }

            public InputControl control { get; }
            /// <summary>Clock time of the input step that applied the change (Time.realtimeSinceStartupAsDouble).</summary>
            public double time { get; }

            public TValue ReadValue<TValue>() where TValue : struct => (TValue)value;
        }
    }

    public sealed class InputActionMap : IDisposable
    {
        internal readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name) { }

        /// <summary>When set, bindings resolve only to controls of these devices.</summary>
        public ReadOnlyArray<InputDevice>? devices { get; set; }

        public void Enable() => actions.ForEach(a => a.Enable());
        public void Disable() => actions.ForEach(a => a.Disable());
        public void Dispose() => Disable();
    }

    public static class InputActionSetupExtensions
    {
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type)
        {
            var action = new InputAction(name, type) { map = map };
            map.actions.Add(action);
            return action;
        }

        /// <summary>Paths: "&lt;Layout&gt;/control[/child]" or a control's own path ("/Keyboard/space").</summary>
        public static void AddBinding(this InputAction action, string path) => action.bindings.Add(path);
    }
}
