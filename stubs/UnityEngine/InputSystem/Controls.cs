// Stand-in for the Unity Input System: the control types (axes, buttons, keys, 2D vectors, d-pad, touches).
namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name) : base(name) { }

        /// <summary>Harness: sets the value at the next frame's input step.</summary>
        public void Set(float value) => Queue(value);
    }

    public class ButtonControl : AxisControl
    {
        // Input step in which the value last crossed the press point upwards.
        internal int pressFrame = -1;

        public ButtonControl(string name) : base(name) { }

        public float pressPointOrDefault => 0.5f;
        public bool isPressed => value >= pressPointOrDefault;
        /// <summary>True in the frame of a press, even if the button was released again in that frame.</summary>
        public bool wasPressedThisFrame => pressFrame == InputSystem.frame;

        /// <summary>Harness: presses the button at the next frame's input step.</summary>
        public void Press() => Queue(1f);
        /// <summary>Harness: releases the button at the next frame's input step.</summary>
        public void Release() => Queue(0f);
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name) : base(name) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name) : base(name) { }

        /// <summary>Harness: sets the value at the next frame's input step.</summary>
        public void Set(Vector2 value) => Queue(value);
    }

    public class StickControl : Vector2Control
    {
        public StickControl(string name) : base(name) { }
    }

    public class DpadControl : InputControl
    {
        public DpadControl(string name) : base(name)
        {
            up = Child(new ButtonControl("up"));
            down = Child(new ButtonControl("down"));
            left = Child(new ButtonControl("left"));
            right = Child(new ButtonControl("right"));
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }

    public class TouchControl : InputControl
    {
        public TouchControl(string name) : base(name)
        {
            press = Child(new ButtonControl("press"));
            position = Child(new Vector2Control("position"));
        }

        public ButtonControl press { get; }
        public Vector2Control position { get; }
    }
}
