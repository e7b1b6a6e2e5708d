// Stand-in for the Unity Input System: InputControl and InputControl<TValue> (the control tree and its values).
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl parent;
        internal readonly List<InputControl> children = new List<InputControl>();

        protected InputControl(string name) { this.name = name; }

        public string name { get; internal set; }
        /// <summary>The device this control belongs to (a device is its own).</summary>
        public InputDevice device => parent == null ? (InputDevice)this : parent.device;
        /// <summary>Path from the device's unique name, e.g. "/Keyboard/space" or "/Gamepad1/dpad/up".</summary>
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        protected T Child<T>(T control) where T : InputControl
        {
            control.parent = this;
            children.Add(control);
            return control;
        }

        /// <summary>Every control below this one, depth first.</summary>
        internal IEnumerable<InputControl> Descendants()
        {
            foreach (InputControl c in children)
            {
                yield return c;
                foreach (InputControl d in c.Descendants()) yield return d;
            }
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;

        protected InputControl(string name) : base(name) { }

        public TValue ReadValue() => value;

        /// <summary>Harness: the value takes effect at the next frame's input step.</summary>
        protected void Queue(TValue v) => InputSystem.Queue(this, v);
    }
}
