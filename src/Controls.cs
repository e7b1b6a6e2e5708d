/*
 * Collects flaps, menu navigation and pointer input from keyboard, mouse, touch and gamepads, and
 * tracks which control scheme was used last so prompts can name the right buttons. InitInput must
 * run first. It builds a pass-through flap action whose performed handler edge-detects presses and
 * queues their timestamps. Each frame, SyncPresses clears stuck held flags and queues a polled
 * press when no event delivered one that frame. TryTakePress drains that queue, first moving in
 * XPad presses while Unity sees no gamepad. NoteDevice and NoteXPad update Active and raise
 * SchemeChanged, and the rumble fields hold a fading envelope that Rumble starts and TickRumble
 * advances.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace Renrovia
{
    /// <summary>
    /// Input awareness. One shared flap action fires from any source —
    /// keys, mouse buttons, any gamepad incl. triggers and D-pad —
    /// so the HUD can only ever recommend controls that work.
    /// Device connect/disconnect is tracked, and rumble resets on loss.
    /// </summary>
    public static class Controls
    {
        /// <summary>
        /// IsPad treats Xbox, PlayStation, Nintendo and Gamepad as pad schemes. Gamepad is what
        /// NoteDevice picks when a pad's names match none of its brand words.
        /// </summary>
        public enum Scheme
        {
            Keyboard,
            Mouse,
            Touch,
            Xbox,
            PlayStation,
            Nintendo,
            Gamepad
        }

        /// <summary>
        /// Starts as Keyboard and changes only through NoteDevice or NoteXPad, which both raise
        /// SchemeChanged only when the value really changes.
        /// </summary>
        public static Scheme Active { get; private set; } = Scheme.Keyboard;

        public static event System.Action SchemeChanged;

        /// <summary>
        /// Timestamps of flaps not yet taken, oldest first. Every enqueue site checks for fewer
        /// than 64 entries, so presses beyond that are dropped until TryTakePress drains the queue.
        /// Action events store ctx.time, while the polled fallback stores
        /// Time.realtimeSinceStartupAsDouble.
        /// </summary>
        private static readonly Queue<double> presses = new Queue<double>();
        /// <summary>
        /// Repeat deadline and last direction for the vertical stick in NavY; lastStick is 0 while
        /// the stick is centred.
        /// </summary>
        private static float stickHeldUntil;
        private static int lastStick;
        /// <summary>
        /// Created once by InitInput. While it is null, SyncPresses does nothing and
        /// FlapPressedThisFrame collects no buttons.
        /// </summary>
        private static InputAction flapAction;

        // Instrumentation: how flaps arrive, and how often a held flag got stuck and was released.
        public static int PressesFromEvents;
        /// <summary>
        /// PressesFromFallback grows only in SyncPresses' polling path, and StuckReleases only when
        /// SyncPresses clears a held flag.
        /// </summary>
        public static int PressesFromFallback;
        public static int StuckReleases;

        /// <summary>
        /// Calling this again reapplies the polling and background settings, but the guard below
        /// returns before a second action, device hook or XPad.Begin is set up.
        /// </summary>
        public static void InitInput()
        {
            // Poll input at 1000 Hz (the default is 60 Hz).
            InputSystem.pollingFrequency = 1000f;
            // Keep reading input while the window is unfocused.
            InputSystem.settings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;

            if (flapAction != null) return;
            // A PassThrough action fires performed on every value change of any bound control, not
            // only on presses, so the handler does its own edge detection.
            flapAction = new InputAction("Flap", InputActionType.PassThrough);
            string[] bindings =
            {
                "<Keyboard>/space", "<Keyboard>/upArrow", "<Keyboard>/w", "<Keyboard>/z",
                "<Keyboard>/x", "<Keyboard>/enter",
                "<Mouse>/leftButton", "<Mouse>/rightButton",
                "<Gamepad>/buttonSouth", "<Gamepad>/buttonWest", "<Gamepad>/buttonNorth",
                "<Gamepad>/rightTrigger", "<Gamepad>/leftTrigger",
                "<Gamepad>/rightShoulder", "<Gamepad>/leftShoulder",
                "<Gamepad>/dpad/up"
            };
            foreach (string b in bindings) flapAction.AddBinding(b);
            // Edge-triggered flaps with hysteresis: once held, a control
            // stays held until it drops below 60% of its press point.
            flapAction.performed += ctx =>
            {
                InputControl c = ctx.control;
                float v = ctx.ReadValue<float>();
                // Triggers use a low 0.15 bar, other buttons their own press point, and anything
                // else 0.5. Example: with a bar of 0.5, a held control reading 0.35 stays held
                // because 0.35 >= 0.3, but at 0.29 it counts as released.
                float bar = c.name.EndsWith("Trigger")
                    ? 0.15f
                    : (c as ButtonControl)?.pressPointOrDefault ?? 0.5f;
                // A control seen for the first time counts as not held.
                bool wasHeld = held.TryGetValue(c, out bool h) && h;
                bool now = wasHeld ? v >= bar * 0.6f : v >= bar;
                held[c] = now;
                // Only a change from not held to held goes on to queue a flap; a release, or a
                // held control reporting again, queues nothing.
                if (!now || wasHeld) return;
                // Alt+Enter is not a flap.
                if (c.device is Keyboard kb && c == kb.enterKey &&
                    (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed)) return;
                // The event's own time is stored, not the frame time, so a consumer can place the
                // press between frames.
                if (presses.Count < 64) presses.Enqueue(ctx.time);
                // Recording the frame stops SyncPresses from queuing a second flap for the same
                // press through its polling fallback.
                lastEventPressFrame = Time.frameCount;
                PressesFromEvents++;
                NoteDevice(c.device);
            };
            flapAction.Enable();

            // Every gamepad add, loss or reconnect reaches OnDeviceChange, while any button press
            // on any device updates the scheme through NoteDevice.
            InputSystem.onDeviceChange += OnDeviceChange;
            anyPress = InputSystem.onAnyButtonPress.Call(ctrl => NoteDevice(ctrl.device));
            XPad.Begin();

            LogDevices("boot");
        }

        /// <summary>
        /// Logs every device the input system sees, plus the Unity and
        /// XInput pad counts.
        /// </summary>
        public static void LogDevices(string why)
        {
            // Each device is listed by its layout, with (off) after one that is not added.
            var sb = new System.Text.StringBuilder($"RENROVIA input devices ({why}): ");
            foreach (InputDevice d in InputSystem.devices)
                sb.Append(d.layout).Append(d.added ? "" : "(off)").Append(", ");
            sb.Append("| unity pads ").Append(Gamepad.all.Count)
              .Append(" | xinput pads ").Append(XPad.ConnectedCount);
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// -1 marks that WatchPads has not taken a reading yet.
        /// </summary>
        private static int lastXCount = -1, lastUCount = -1;

        /// <summary>
        /// Logs the device list whenever either pad count changes; the
        /// first reading is only recorded.
        /// </summary>
        public static void WatchPads()
        {
            int x = XPad.ConnectedCount, u = Gamepad.all.Count;
            // Example: the first call sees 0 XInput and 1 Unity pad, which both differ from -1, so
            // they are stored without a log. A later call seeing 0 and 0 logs "pads changed".
            if (x == lastXCount && u == lastUCount) return;
            bool first = lastXCount < 0;
            lastXCount = x; lastUCount = u;
            if (!first) LogDevices("pads changed");
        }

        /// <summary>
        /// XInput fallback is live when Unity sees no gamepad but XPad
        /// sees one.
        /// </summary>
        private static bool XActive =>
            Gamepad.all.Count == 0 && XPad.ConnectedCount > 0;

        /// <summary>
        /// The gamepad last noted by NoteDevice. OnDeviceChange compares against it to tell whether
        /// the pad that was lost is the one in use.
        /// </summary>
        private static InputDevice lastPad;

        /// <summary>
        /// Bit masks for the XPad button state, used with XDown and XHeld; callers may OR them
        /// together, as Confirm does.
        /// </summary>
        private const ushort PadUp = 0x0001, PadDown = 0x0002, PadLeft = 0x0004, PadRight = 0x0008,
            PadStart = 0x0010, PadBack = 0x0020, PadLeftShoulder = 0x0100, PadRightShoulder = 0x0200,
            PadA = 0x1000, PadB = 0x2000, PadY = 0x8000;
        private const ushort XFlapMask = 0xD3C1;

        private static void NoteDevice(InputDevice d)
        {
            if (d == null) return;
            // Devices that are not a gamepad, touchscreen, mouse or keyboard return below and
            // leave the scheme as it is.
            Scheme s;
            if (d is Gamepad)
            {
                lastPad = d;
                // The brand is guessed from the lowercased class name, product and manufacturer.
                // PlayStation words are checked first, so a name containing both "sony" and "xbox"
                // gives PlayStation. A product such as "Xbox Controller" with no earlier match
                // gives Xbox.
                string id = (d.GetType().Name + " " + d.description.product + " " +
                             d.description.manufacturer).ToLowerInvariant();
                if (id.Contains("dualshock") || id.Contains("dualsense") || id.Contains("playstation") || id.Contains("sony"))
                    s = Scheme.PlayStation;
                else if (id.Contains("switch") || id.Contains("nintendo"))
                    s = Scheme.Nintendo;
                else if (id.Contains("xinput") || id.Contains("xbox") || id.Contains("microsoft"))
                    s = Scheme.Xbox;
                else s = Scheme.Gamepad;
            }
            else if (d is Touchscreen) s = Scheme.Touch;
            else if (d is Mouse) s = Scheme.Mouse;
            else if (d is Keyboard) s = Scheme.Keyboard;
            else return;
            // Returning when nothing changed means SchemeChanged fires only on a real switch, not
            // on every press.
            if (s == Active) return;
            Active = s;
            SchemeChanged?.Invoke();
        }

        private static void OnDeviceChange(InputDevice d, InputDeviceChange change)
        {
            // Only gamepads are handled, so a keyboard or mouse change neither clears flapButtons
            // nor writes a log.
            if (!(d is Gamepad)) return;
            if (change == InputDeviceChange.Disconnected ||
                change == InputDeviceChange.Removed)
            {
                // Only the loss of the pad in use (or of the last pad)
                // counts as a lost controller.
                if (d == lastPad || lastPad == null || Gamepad.all.Count == 0)
                {
                    // padLost is set only while a pad scheme is active, so losing a pad while
                    // playing on keyboard reports nothing. A null lastPad covers a pad lost before
                    // any pad was noted.
                    padLost = IsPad(Active);
                    padLostAt = Time.unscaledTime;
                }
                // Rumble stops on the loss of any gamepad, even one that was not in use.
                StopRumble();
            }
            else if (change == InputDeviceChange.Added ||
                     change == InputDeviceChange.Reconnected)
            {
                // Rumble is also reset when a pad arrives, so a new device starts with its motors
                // off.
                StopRumble();
                // Change the polling rate and set it back so it is applied again.
                InputSystem.pollingFrequency = 120f;
                InputSystem.pollingFrequency = 1000f;
            }
            // The flap controls are collected again against the new device list.
            flapButtons.Clear();
            // The lowercased change name becomes the log reason, for example "disconnected".
            LogDevices(change.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Set by OnDeviceChange and cleared by TakeGamepadLost. The time is unscaled, so a
        /// timeScale of 0 does not stretch the half-second window.
        /// </summary>
        private static bool padLost;
        private static float padLostAt;

        private static bool IsPad(Scheme s) =>
            s == Scheme.Xbox || s == Scheme.PlayStation ||
            s == Scheme.Nintendo || s == Scheme.Gamepad;

        /// <summary>
        /// True once after the controller in use was lost, provided it is
        /// asked for within half a second of the loss.
        /// </summary>
        public static bool TakeGamepadLost()
        {
            if (!padLost) return false;
            padLost = false;
            // The flag is cleared even when the window has passed. Example: a loss at 10.0 asked
            // about at 10.3 gives true, but asked at 10.7 it gives false and the flag is gone.
            return Time.unscaledTime - padLostAt < 0.5f;
        }

        public static bool UsingGamepad => IsPad(Active);

        /// <summary>
        /// Generic pads borrow the Xbox letter, and keyboard, the default case, shows SPACE.
        /// </summary>
        public static string ConfirmLabel =>
            Active == Scheme.Xbox || Active == Scheme.Gamepad ? "A" :
            Active == Scheme.PlayStation ? "CROSS" :
            Active == Scheme.Nintendo ? "B" :
            Active == Scheme.Touch ? "TAP" :
            Active == Scheme.Mouse ? "CLICK" : "SPACE";

        /// <summary>
        /// Mouse and keyboard both fall through to ESC; only Touch has its own back label.
        /// </summary>
        public static string BackLabel =>
            Active == Scheme.Xbox || Active == Scheme.Gamepad ? "B" :
            Active == Scheme.PlayStation ? "CIRCLE" :
            Active == Scheme.Nintendo ? "A" :
            Active == Scheme.Touch ? "BACK" : "ESC";

        /// <summary>
        /// Per-pad wording for every confirm-to-continue prompt: naming a
        /// PlayStation player's button with the Xbox letter reads as a bug,
        /// not a hint.
        /// </summary>
        public static string ContinuePrompt =>
            Active == Scheme.Mouse ? "CLICK TO CONTINUE" :
            Active == Scheme.Touch ? "TAP TO CONTINUE" :
            Active == Scheme.PlayStation ? "PRESS CROSS TO CONTINUE" :
            Active == Scheme.Nintendo ? "PRESS B TO CONTINUE" :
            Active == Scheme.Xbox || Active == Scheme.Gamepad ? "PRESS A TO CONTINUE" :
            "PRESS SPACE TO CONTINUE";

        /// <summary>
        /// Holds the onAnyButtonPress subscription that InitInput creates.
        /// </summary>
        private static System.IDisposable anyPress;

        // Held state per flap control, for edge detection.
        private static readonly Dictionary<InputControl, bool> held = new Dictionary<InputControl, bool>();
        /// <summary>
        /// When false, Rumble starts nothing; a rumble already under way is still advanced by
        /// TickRumble.
        /// </summary>
        public static bool RumbleEnabled = true;
        // Frame of the last flap delivered by an action event.
        private static int lastEventPressFrame = -1;

        // Button controls bound to the flap action, collected on demand.
        private static readonly List<ButtonControl> flapButtons = new List<ButtonControl>();
        /// <summary>
        /// Rumble envelope: motor strengths, plus start and end in unscaled time. rActive stays
        /// true while TickRumble still has to update the motors.
        /// </summary>
        private static float rLow, rHigh, rStart, rEnd;
        private static bool rActive;

        /// <summary>
        /// Releases held flags whose control is no longer pressed, and
        /// queues a flap pressed this frame that no action event delivered.
        /// </summary>
        public static void SyncPresses()
        {
            // Meant to run once per frame. The fallback below compares against the current frame
            // number, so running it more than once in a frame could queue a polled press twice.
            if (flapAction == null) return;
            if (held.Count > 0)
            {
                // Stuck keys are gathered first and changed after the loop, because writing to a
                // Dictionary while enumerating it can invalidate the enumerator.
                List<InputControl> stuck = null;
                foreach (KeyValuePair<InputControl, bool> pair in held)
                {
                    if (!pair.Value) continue;
                    // Only buttons are checked. A flag is cleared when the button is not pressed
                    // and reads below 0.05, which is below any 60% release bar, so the next press
                    // can queue a flap again.
                    if (pair.Key is ButtonControl button && !button.isPressed &&
                        button.ReadValue() < 0.05f)
                        (stuck ?? (stuck = new List<InputControl>())).Add(pair.Key);
                }
                if (stuck != null)
                    foreach (InputControl c in stuck)
                    {
                        held[c] = false;
                        StuckReleases++;
                    }
            }
            // Example: a press whose action event ran this frame has set lastEventPressFrame to
            // this frame, so this branch is skipped and the press is counted once.
            if (lastEventPressFrame != Time.frameCount && FlapPressedThisFrame())
            {
                if (presses.Count < 64) presses.Enqueue(Time.realtimeSinceStartupAsDouble);
                PressesFromFallback++;
            }
        }

        private static bool FlapPressedThisFrame()
        {
            // The list is filled on first use from the action's resolved controls and refilled
            // after OnDeviceChange clears it.
            if (flapButtons.Count == 0 && flapAction != null)
                foreach (InputControl c in flapAction.controls)
                    if (c is ButtonControl b) flapButtons.Add(b);
            foreach (ButtonControl b in flapButtons)
            {
                // Controls whose device is gone or not added are skipped, and so is Alt+Enter,
                // matching the event handler's rule.
                if (b.device == null || !b.device.added || !b.wasPressedThisFrame) continue;
                if (b.device is Keyboard kb && b == kb.enterKey &&
                    (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the oldest queued flap and its real time. XInput presses
        /// are moved into the queue first while the fallback is live.
        /// </summary>
        public static bool TryTakePress(out double realTime)
        {
            realTime = 0d;
            // Every XPad press is taken on every call. A press is dropped when the fallback is not
            // live or the queue already holds 64.
            while (XPad.TakePress(out double t))
            {
                if (XActive && presses.Count < 64)
                {
                    presses.Enqueue(t);
                    NoteXPad();
                }
            }
            // Returns false with realTime 0 when nothing is waiting; otherwise the oldest press
            // comes out first.
            if (presses.Count == 0) return false;
            realTime = presses.Dequeue();
            return true;
        }

        public static void ClearPresses()
        {
            // Both the queue and XPad's pending presses are emptied, so presses made before this
            // call are not read as flaps afterwards.
            presses.Clear();
            while (XPad.TakePress(out _)) { }
        }

        /// <summary>
        /// XInput pads are always reported as Xbox, with no brand check.
        /// </summary>
        private static void NoteXPad()
        {
            if (Active == Scheme.Xbox) return;
            Active = Scheme.Xbox;
            SchemeChanged?.Invoke();
        }

        /// <summary>
        /// True only while the fallback is live and XPad reports the mask as pressed; a hit also
        /// switches the scheme to Xbox.
        /// </summary>
        private static bool XDown(ushort mask)
        {
            if (!XActive || !XPad.Pressed(mask)) return false;
            NoteXPad();
            return true;
        }

        /// <summary>
        /// Unlike XDown, a held button does not change the scheme.
        /// </summary>
        private static bool XHeld(ushort mask) => XActive && XPad.Held(mask);

        /// <summary>
        /// NavX repeat state: the next allowed repeat time, the last direction (0 when centred) and
        /// when the current direction began.
        /// </summary>
        private static float stickXHeldUntil;
        private static int lastStickX;
        private static float navXStart;
        public static bool PracticeToggle() =>
            Keyboard.current != null && Keyboard.current.tabKey.wasPressedThisFrame;
        /// <summary>
        /// Only the current touchscreen is checked, and a new press on any of its touches counts.
        /// </summary>
        public static bool TouchPressed()
        {
            Touchscreen ts = Touchscreen.current;
            if (ts == null) return false;
            foreach (TouchControl t in ts.touches)
                if (t.press.wasPressedThisFrame) return true;
            return false;
        }
        public static bool PointerPosition(out Vector2 screen)
        {
            screen = default;
            Mouse m = Mouse.current;
            if (m == null) return false;
            // True whenever a mouse exists, whether or not it has moved.
            screen = m.position.ReadValue(); return true;
        }
        public static bool PointerMoved()
        {
            Mouse m = Mouse.current;
            // A squared delta above 0.5 means a move of more than about 0.71 units this frame.
            return m != null && m.delta.ReadValue().sqrMagnitude > 0.5f;
        }
        /// <summary>
        /// The last of the three motor steps sent, or -1 so the next Apply sends whatever step it
        /// computes.
        /// </summary>
        private static int rSentLevel = -1;

        /// <summary>
        /// Starts a rumble that fades out over the given time. A stronger
        /// rumble still playing is not replaced by a weaker one.
        /// </summary>
        public static void Rumble(float low, float high, float seconds)
        {
            // Nothing starts without a Unity pad or a live XInput fallback.
            if (!RumbleEnabled || (Gamepad.current == null && !XActive)) return;
            float now = Time.unscaledTime;
            float level = rActive ? RumbleLevel(now) : 0f;
            // The old rumble's stronger motor is scaled by how much of it remains. Example: an old
            // strength of 1.0 at level 0.5 gives 0.5, so a new rumble of 0.4 is ignored, while one
            // of 0.6 replaces it.
            if (rActive && Mathf.Max(rLow, rHigh) * level > Mathf.Max(low, high)) return;
            rLow = low;
            rHigh = high;
            rStart = now;
            // The 20 ms minimum keeps the InverseLerp range from being empty when seconds is zero
            // or negative.
            rEnd = now + Mathf.Max(0.02f, seconds);
            rActive = true;
            // Resetting the sent step makes Apply send the new speeds even if the step matches the
            // old one.
            rSentLevel = -1;
            Apply(now);
        }

        private static float RumbleLevel(float now)
        {
            // Cubic ease-out. Example: halfway, t is 0.5 and the level is 0.875; at t = 0.9 the
            // level is about 0.271.
            float t = Mathf.InverseLerp(rStart, rEnd, now);
            return t >= 1f ? 0f : 1f - t * t * t;
        }

        // Motor speeds are sent in three steps, and only when the step changes.
        private static void Apply(float now)
        {
            Gamepad gp = Gamepad.current;
            bool xpad = gp == null && XActive;
            // With no pad to drive, the envelope ends without sending anything.
            if (gp == null && !xpad) { rActive = false; return; }
            // Example: a level of 0.875 gives ceil(2.625) = 3, full strength, while 0.271 gives
            // ceil(0.813) = 1, a third of the strengths.
            int level = Mathf.CeilToInt(RumbleLevel(now) * 3f);
            if (level == rSentLevel) return;
            rSentLevel = level;
            // Any level above zero rounds up to at least 1, so step 0 comes only once the envelope
            // has ended; the motors are zeroed and rumbling stops.
            if (level <= 0)
            {
                if (xpad) XPad.SetRumble(0f, 0f);
                else gp.SetMotorSpeeds(0f, 0f);
                rActive = false;
                return;
            }
            float scale = level / 3f;
            if (xpad) XPad.SetRumble(rLow * scale, rHigh * scale);
            else gp.SetMotorSpeeds(rLow * scale, rHigh * scale);
        }

        /// <summary>
        /// Meant to run every frame while rumbling. Apply sends only on a step change, so most
        /// calls send nothing.
        /// </summary>
        public static void TickRumble()
        {
            if (rActive) Apply(Time.unscaledTime);
        }

        /// <summary>
        /// Stops all rumble, on Unity pads and on the XInput fallback.
        /// </summary>
        public static void StopRumble()
        {
            // Haptics are reset on every Unity device and on the XPad motors, whichever was
            // rumbling.
            rActive = false;
            rSentLevel = -1;
            InputSystem.ResetHaptics();
            XPad.SetRumble(0, 0);
        }

        /// <summary>True on the frame any flap control is pressed.</summary>
        public static bool Flap()
        {
            // Polls the same controls the flap action binds, plus any touch and the XInput flap
            // mask, but only on the current keyboard, mouse and gamepad. It neither reads nor
            // fills the press queue, and unlike the action handler it lets Alt+Enter through.
            Keyboard kb = Keyboard.current;
            if (kb != null && (kb.spaceKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame ||
                kb.wKey.wasPressedThisFrame || kb.zKey.wasPressedThisFrame ||
                kb.xKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame)) return true;
            Mouse m = Mouse.current;
            if (m != null && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame))
                return true;
            if (TouchPressed()) return true;
            Gamepad gp = Gamepad.current;
            if (gp != null && (gp.buttonSouth.wasPressedThisFrame || gp.buttonWest.wasPressedThisFrame ||
                gp.buttonNorth.wasPressedThisFrame || gp.rightTrigger.wasPressedThisFrame ||
                gp.leftTrigger.wasPressedThisFrame || gp.rightShoulder.wasPressedThisFrame ||
                gp.leftShoulder.wasPressedThisFrame || gp.dpad.up.wasPressedThisFrame)) return true;
            return XDown(XFlapMask);
        }

        /// <summary>True while any flap control is held down.</summary>
        public static bool FlapHeld()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && (kb.spaceKey.isPressed || kb.upArrowKey.isPressed ||
                kb.wKey.isPressed || kb.zKey.isPressed || kb.xKey.isPressed ||
                kb.enterKey.isPressed)) return true;
            Mouse m = Mouse.current;
            if (m != null && (m.leftButton.isPressed || m.rightButton.isPressed))
                return true;
            // Any touch still down counts as a held flap.
            Touchscreen ts = Touchscreen.current;
            if (ts != null)
                foreach (TouchControl t in ts.touches)
                    if (t.press.isPressed) return true;
            Gamepad gp = Gamepad.current;
            if (gp != null && (gp.buttonSouth.isPressed || gp.buttonWest.isPressed ||
                gp.buttonNorth.isPressed || gp.rightTrigger.isPressed ||
                gp.leftTrigger.isPressed || gp.rightShoulder.isPressed ||
                gp.leftShoulder.isPressed || gp.dpad.up.isPressed)) return true;
            // XInput fallback for a pad Unity does not see.
            return XHeld(XFlapMask);
        }

        /// <summary>
        /// Enter, numpad Enter or Space on keyboard; the south button or Start on a Unity pad; A or
        /// Start through the XInput fallback.
        /// </summary>
        public static bool Confirm() =>
            (Keyboard.current != null &&
             (Keyboard.current.enterKey.wasPressedThisFrame ||
              Keyboard.current.numpadEnterKey.wasPressedThisFrame ||
              Keyboard.current.spaceKey.wasPressedThisFrame)) ||
            (Gamepad.current != null &&
             (Gamepad.current.buttonSouth.wasPressedThisFrame ||
              Gamepad.current.startButton.wasPressedThisFrame)) ||
            XDown(PadA | PadStart);

        /// <summary>
        /// Escape also answers Pause, so a caller checking both in one frame sees both true.
        /// </summary>
        public static bool Back() =>
            (Keyboard.current != null &&
             (Keyboard.current.escapeKey.wasPressedThisFrame ||
              Keyboard.current.backspaceKey.wasPressedThisFrame)) ||
            (Gamepad.current != null &&
             (Gamepad.current.buttonEast.wasPressedThisFrame ||
              Gamepad.current.selectButton.wasPressedThisFrame)) ||
            (XActive && XDown(PadB | PadBack));

        public static bool Pause() =>
            (Keyboard.current != null &&
             (Keyboard.current.escapeKey.wasPressedThisFrame ||
              Keyboard.current.pKey.wasPressedThisFrame)) ||
            (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame) ||
            (XActive && XDown(PadStart));

        /// <summary>
        /// The north button is also a flap control, so one press can flap and trigger this if both
        /// are polled in the same frame.
        /// </summary>
        public static bool AltAction() =>
            (Keyboard.current != null && Keyboard.current.mKey.wasPressedThisFrame) ||
            (Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame) ||
            (XActive && XDown(PadY));

        /// <summary>
        /// The first source that fired wins, in the order keyboard, Unity pad, XInput, and the
        /// result is 0 when nothing fired.
        /// </summary>
        public static int Page()
        {
            if (Keyboard.current != null)
            {
                if (Keyboard.current.qKey.wasPressedThisFrame ||
                    Keyboard.current.pageUpKey.wasPressedThisFrame) return -1;
                if (Keyboard.current.eKey.wasPressedThisFrame ||
                    Keyboard.current.pageDownKey.wasPressedThisFrame) return 1;
            }
            Gamepad gp = Gamepad.current;
            if (gp != null)
            {
                if (gp.leftShoulder.wasPressedThisFrame) return -1;
                if (gp.rightShoulder.wasPressedThisFrame) return 1;
            }
            if (XDown(PadLeftShoulder)) return -1;
            if (XDown(PadRightShoulder)) return 1;
            return 0;
        }

        public static bool Restart() =>
            Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame;

        public static int NavX()
        {
            // raw is a press that began this frame and held is a direction still down. The
            // keyboard fills both first, and a pad only fills whichever is still 0.
            int raw = 0;
            int held = 0;
            bool xpad = false;
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.leftArrowKey.wasPressedThisFrame ||
                      kb.aKey.wasPressedThisFrame) raw = -1;
                else if (kb.rightArrowKey.wasPressedThisFrame ||
                         kb.dKey.wasPressedThisFrame) raw = 1;
                held = kb.leftArrowKey.isPressed || kb.aKey.isPressed ? -1 :
                    kb.rightArrowKey.isPressed || kb.dKey.isPressed ? 1 : 0;
            }
            Gamepad gp = Gamepad.current;
            if (gp != null)
            {
                if (raw == 0)
                    raw = gp.dpad.left.wasPressedThisFrame ? -1 :
                          gp.dpad.right.wasPressedThisFrame ? 1 : 0;
                if (held == 0)
                {
                    float v = gp.leftStick.ReadValue().x;
                    held = gp.dpad.left.isPressed || v < -0.6f ? -1 :
                           gp.dpad.right.isPressed || v > 0.6f ? 1 : 0;
                }
            }
            else if (XActive)
            {
                // XInput is read only when no Unity gamepad exists. xpad records whether it
                // supplied the direction, so the scheme switches to Xbox only then.
                if (raw == 0)
                {
                    // XDown for left is tried before right, and a hit already switches the scheme.
                    raw = XDown(PadLeft) ? -1 : XDown(PadRight) ? 1 : 0;
                    xpad |= raw != 0;
                }
                if (held == 0)
                {
                    float v = XPad.StickX;
                    held = XHeld(PadLeft) || v < -0.6f ? -1 :
                           XHeld(PadRight) || v > 0.6f ? 1 : 0;
                    xpad |= held != 0;
                }
            }
            float now = Time.unscaledTime;
            // A fresh press beats a held direction. Letting go resets lastStickX, so the next tilt
            // counts as fresh.
            int dir = raw != 0 ? raw : held;
            if (dir == 0) { lastStickX = 0; return 0; }
            if (raw != 0 || dir != lastStickX)
            {
                // A fresh press is one step; releasing to centre and
                // re-tilting counts as fresh again.
                lastStickX = dir;
                navXStart = now;
                stickXHeldUntil = now + 0.36f;
                if (xpad) NoteXPad();
                return dir;
            }
            // Example: held from 0.0 s, the first step comes at once and the next at 0.36 s, when
            // the gap is Lerp(0.12, 0.04, 0) = 0.12 s. A repeat at 1.11 s gives (1.11 - 0.36) /
            // 1.5 = 0.5 and a gap of 0.08 s, and from 1.86 s on the gap is 0.04 s.
            if (now < stickXHeldUntil) return 0;
            // Auto-repeat after a 0.36 s delay, speeding up from 0.12 s to
            // 0.04 s steps over 1.5 s held.
            stickXHeldUntil = now + Mathf.Lerp(0.12f, 0.04f,
                Mathf.Clamp01((now - navXStart - 0.36f) / 1.5f));
            if (xpad) NoteXPad();
            return dir;
        }

        /// <summary>
        /// -1 is up and 1 is down, with the keyboard checked first. Unlike NavX, a held key does
        /// not repeat here; only the stick does.
        /// </summary>
        public static int NavY()
        {
            if (Keyboard.current != null)
            {
                if (Keyboard.current.upArrowKey.wasPressedThisFrame ||
                    Keyboard.current.wKey.wasPressedThisFrame) return -1;
                if (Keyboard.current.downArrowKey.wasPressedThisFrame ||
                    Keyboard.current.sKey.wasPressedThisFrame) return 1;
            }
            // D-pad and left stick both count; held directions repeat at a
            // calm rate so a stick tilt can't race through the list.
            Gamepad gp = Gamepad.current;
            if (gp != null)
            {
                if (gp.dpad.up.wasPressedThisFrame) return -1;
                if (gp.dpad.down.wasPressedThisFrame) return 1;
                float y = gp.leftStick.ReadValue().y;
                // Stick up (positive y) maps to -1 to match the up keys. Example: a tilt at 2.0 s
                // returns -1; with the tilt unchanged, the next -1 comes after 2.4 s and the one
                // after that past about 2.55 s.
                int stickDir = y > 0.6f ? -1 : y < -0.6f ? 1 : 0;
                if (stickDir == 0) { lastStick = 0; return 0; }
                if (stickDir != lastStick || Time.unscaledTime > stickHeldUntil)
                {
                    stickHeldUntil = Time.unscaledTime +
                                     (stickDir != lastStick ? 0.4f : 0.15f);
                    lastStick = stickDir;
                    return stickDir;
                }
            }
            else if (XActive)
            {
                // The same stick rule runs on the XInput stick, sharing lastStick and
                // stickHeldUntil with the Unity branch, and only when no Unity gamepad exists.
                if (XDown(PadUp)) return -1;
                if (XDown(PadDown)) return 1;
                float y = XPad.StickY;
                int stickDir = y > 0.6f ? -1 : y < -0.6f ? 1 : 0;
                if (stickDir == 0) { lastStick = 0; return 0; }
                if (stickDir != lastStick || Time.unscaledTime > stickHeldUntil)
                {
                    stickHeldUntil = Time.unscaledTime +
                                     (stickDir != lastStick ? 0.4f : 0.15f);
                    lastStick = stickDir;
                    NoteXPad();
                    return stickDir;
                }
            }
            // Also reached while the stick is held in the same direction before its repeat time.
            return 0;
        }

        public static bool PointerDown(out Vector2 screen)
        {
            screen = default;
            Mouse m = Mouse.current;
            // The mouse left button takes precedence; otherwise the first touch that began this
            // frame gives its position.
            if (m != null && m.leftButton.wasPressedThisFrame)
            {
                screen = m.position.ReadValue();
                return true;
            }
            Touchscreen ts = Touchscreen.current;
            if (ts != null)
                foreach (TouchControl t in ts.touches)
                    if (t.press.wasPressedThisFrame)
                    {
                        screen = t.position.ReadValue();
                        return true;
                    }
            return false;
        }

        public static bool PointerHeld(out Vector2 screen)
        {
            screen = default;
            Mouse m = Mouse.current;
            // Only the left mouse button counts; otherwise the first pressed touch in the touches
            // order gives the position. screen stays default when the result is false.
            if (m != null && m.leftButton.isPressed)
            { screen = m.position.ReadValue(); return true; }
            Touchscreen ts = Touchscreen.current;
            if (ts != null)
                foreach (TouchControl t in ts.touches)
                    if (t.press.isPressed)
                    { screen = t.position.ReadValue(); return true; }
            return false;
        }
    }
}
