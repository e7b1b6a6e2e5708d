// Stand-in for the Unity Input System: the devices (Keyboard, Mouse, Gamepad, Touchscreen) and their description.
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        // The device's name is made unique when it is added.
        protected InputDevice() : base(null) { }

        public string layout => GetType().Name;
        public string displayName => layout;
        public InputDeviceDescription description { get; }
        /// <summary>True while the device is in InputSystem.devices.</summary>
        public bool added { get; internal set; }

        internal virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
    }

    public class Keyboard : InputDevice
    {
        public Keyboard()
        {
            spaceKey = Key("space"); enterKey = Key("enter"); numpadEnterKey = Key("numpadEnter");
            escapeKey = Key("escape"); backspaceKey = Key("backspace"); tabKey = Key("tab");
            upArrowKey = Key("upArrow"); downArrowKey = Key("downArrow");
            leftArrowKey = Key("leftArrow"); rightArrowKey = Key("rightArrow");
            aKey = Key("a"); dKey = Key("d"); eKey = Key("e"); mKey = Key("m"); pKey = Key("p"); qKey = Key("q");
            rKey = Key("r"); sKey = Key("s"); wKey = Key("w"); xKey = Key("x"); zKey = Key("z");
            pageUpKey = Key("pageUp"); pageDownKey = Key("pageDown"); f3Key = Key("f3"); f11Key = Key("f11");
            leftAltKey = Key("leftAlt"); rightAltKey = Key("rightAlt");
            leftShiftKey = Key("leftShift"); rightShiftKey = Key("rightShift");
            leftBracketKey = Key("leftBracket"); rightBracketKey = Key("rightBracket");
        }

        KeyControl Key(string name) => Child(new KeyControl(name));

        public static Keyboard current { get; private set; }
        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }

        public KeyControl spaceKey { get; }
        public KeyControl enterKey { get; }
        public KeyControl numpadEnterKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl backspaceKey { get; }
        public KeyControl tabKey { get; }
        public KeyControl upArrowKey { get; }
        public KeyControl downArrowKey { get; }
        public KeyControl leftArrowKey { get; }
        public KeyControl rightArrowKey { get; }
        public KeyControl aKey { get; }
        public KeyControl dKey { get; }
        public KeyControl eKey { get; }
        public KeyControl mKey { get; }
        public KeyControl pKey { get; }
        public KeyControl qKey { get; }
        public KeyControl rKey { get; }
        public KeyControl sKey { get; }
        public KeyControl wKey { get; }
        public KeyControl xKey { get; }
        public KeyControl zKey { get; }
        public KeyControl pageUpKey { get; }
        public KeyControl pageDownKey { get; }
        public KeyControl f3Key { get; }
        public KeyControl f11Key { get; }
        public KeyControl leftAltKey { get; }
        public KeyControl rightAltKey { get; }
        public KeyControl leftShiftKey { get; }
        public KeyControl rightShiftKey { get; }
        public KeyControl leftBracketKey { get; }
        public KeyControl rightBracketKey { get; }
    }

    public abstract class Pointer : InputDevice
    {
        protected Pointer()
        {
            position = Child(new Vector2Control("position"));
            delta = Child(new Vector2Control("delta"));
        }

        /// <summary>Screen pixels.</summary>
        public Vector2Control position { get; }
        /// <summary>Movement in this frame; back to zero at each input step unless set.</summary>
        public Vector2Control delta { get; }
    }

    public class Mouse : Pointer
    {
        public Mouse()
        {
            leftButton = Child(new ButtonControl("leftButton"));
            rightButton = Child(new ButtonControl("rightButton"));
            scroll = Child(new Vector2Control("scroll"));
        }

        public static Mouse current { get; private set; }
        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        /// <summary>Wheel movement in this frame; back to zero at each input step unless set.</summary>
        public Vector2Control scroll { get; }
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            buttonSouth = Child(new ButtonControl("buttonSouth"));
            buttonEast = Child(new ButtonControl("buttonEast"));
            buttonWest = Child(new ButtonControl("buttonWest"));
            buttonNorth = Child(new ButtonControl("buttonNorth"));
            leftShoulder = Child(new ButtonControl("leftShoulder"));
            rightShoulder = Child(new ButtonControl("rightShoulder"));
            leftTrigger = Child(new ButtonControl("leftTrigger"));
            rightTrigger = Child(new ButtonControl("rightTrigger"));
            startButton = Child(new ButtonControl("start"));
            selectButton = Child(new ButtonControl("select"));
            dpad = Child(new DpadControl("dpad"));
            leftStick = Child(new StickControl("leftStick"));
        }

        public static Gamepad current { get; private set; }
        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
        public static ReadOnlyArray<Gamepad> all => InputSystem.devices.OfType<Gamepad>().ToArray();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }

        /// <summary>No rumble here.</summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
    }

    public class Touchscreen : InputDevice
    {
        public Touchscreen()
        {
            var t = new TouchControl[10];
            for (int i = 0; i < t.Length; i++) t[i] = Child(new TouchControl("touch" + i));
            touches = t;
        }

        public static Touchscreen current { get; private set; }
        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }

        public ReadOnlyArray<TouchControl> touches { get; }
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string product { get; }
        public string manufacturer { get; }
    }
}
