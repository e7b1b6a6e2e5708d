// Stand-in for the Unity Input System: the InputSystem static class (devices, device changes, per-frame input step).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected
    }

    public sealed class InputSettings
    {
        public enum BackgroundBehavior
        {
            IgnoreFocus
        }

        /// <summary>No effect here: there is no window focus.</summary>
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> added = new List<InputDevice>();
        // Value changes waiting for the next input step, in order.
        static readonly List<Action> queued = new List<Action>();
        static readonly ButtonPresses buttonPresses = new ButtonPresses();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        /// <summary>Number of input steps so far; wasPressedThisFrame compares against it.</summary>
        internal static int frame;
        // Clock time of the current input step, given to action callbacks.
        static double time;

        public static ReadOnlyArray<InputDevice> devices => added.ToArray();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        /// <summary>Raised when any button of any device goes past its press point.</summary>
        public static IObservable<InputControl> onAnyButtonPress => buttonPresses;
        public static InputSettings settings { get; } = new InputSettings();
        /// <summary>No effect here: input is applied once per frame.</summary>
        public static float pollingFrequency { get; set; } = 60f;

        /// <summary>No rumble here.</summary>
        public static void ResetHaptics() { }

        /// <summary>Harness: plugs in a new device (it becomes current) and raises onDeviceChange Added.</summary>
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            T device = Add(new T());
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        /// <summary>Harness: the first control of the added devices that a binding path names, or null.</summary>
        public static InputControl FindControl(string path) =>
            added.SelectMany(d => d.Descendants()).FirstOrDefault(c => Matches(path, c));

        /// <summary>
        /// The frame's input step: pointer deltas and scroll go back to zero, then the queued changes
        /// are applied in order, stamped with the frame's clock time.
        /// </summary>
        internal static void BeginFrame()
        {
            frame++;
            time = Time.realtimeSinceStartupAsDouble;
            foreach (InputDevice d in added)
            {
                if (d is Pointer p) p.delta.value = Vector2.zero;
                if (d is Mouse m) m.scroll.value = Vector2.zero;
            }
            Action[] changes = queued.ToArray();
            queued.Clear();
            foreach (Action change in changes) change();
        }

        /// <summary>A fresh Keyboard and Mouse as current, no gamepad or touchscreen; no callbacks.</summary>
        internal static void ResetDevices()
        {
            foreach (InputDevice d in added) Drop(d);
            added.Clear();
            queued.Clear();
            Add(new Keyboard());
            Add(new Mouse());
        }

        internal static void Queue<TValue>(InputControl<TValue> control, TValue value) where TValue : struct =>
            queued.Add(() => Apply(control, value));

        /// <summary>
        /// Binding paths: "&lt;Layout&gt;/a/b" names that control on every device of the layout or a
        /// layout derived from it; "/Name/a/b" names it on the device of that unique name.
        /// </summary>
        internal static bool Matches(string path, InputControl control)
        {
            InputDevice d = control.device;
            if (path.StartsWith("<"))
            {
                int end = path.IndexOf('>');
                string layout = path.Substring(1, end - 1);
                Type t = d.GetType();
                while (t != typeof(InputDevice) && !string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase))
                    t = t.BaseType;
                if (t == typeof(InputDevice)) return false;
                path = "/" + d.name + path.Substring(end + 1);
            }
            return string.Equals(path, control.path, StringComparison.OrdinalIgnoreCase);
        }

        static T Add<T>(T device) where T : InputDevice
        {
            // Unique names as in Unity: Gamepad, Gamepad1, Gamepad2, ...
            string name = device.layout;
            for (int i = 1; added.Exists(d => d.name == name); i++) name = device.layout + i;
            device.name = name;
            device.added = true;
            added.Add(device);
            device.MakeCurrent();
            return device;
        }

        static void Drop(InputDevice device)
        {
            device.added = false;
            device.OnRemoved();
        }

        static void Apply<TValue>(InputControl<TValue> control, TValue value) where TValue : struct
        {
            if (!control.device.added || EqualityComparer<TValue>.Default.Equals(control.value, value)) return;
            var button = control as ButtonControl;
            bool wasPressed = button != null && button.isPressed;
            control.value = value;
            bool pressed = button != null && !wasPressed && button.isPressed;
            if (pressed) button.pressFrame = frame;
            // A device in use becomes the current one of its kind.
            control.device.MakeCurrent();
            if (pressed) foreach (IObserver<InputControl> o in buttonPresses.observers.ToArray()) Call(() => o.OnNext(control));
            foreach (InputAction a in enabledActions.ToArray())
                if ((a.type == InputActionType.PassThrough || pressed) && a.Binds(control))
                    Call(() => a.Perform(control, value, time));
        }

        // As in Unity, an exception in a callback is logged and input processing goes on.
        static void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        sealed class ButtonPresses : IObservable<InputControl>
        {
            internal readonly List<IObserver<InputControl>> observers = new List<IObserver<InputControl>>();

            public IDisposable Subscribe(IObserver<InputControl> observer)
            {
                observers.Add(observer);
                return new Subscription(() => observers.Remove(observer));
            }
        }

        sealed class Subscription : IDisposable
        {
            readonly Action dispose;
            public Subscription(Action dispose) { this.dispose = dispose; }
            public void Dispose() => dispose();
        }
    }
}
