/*
 * Turns connected keyboards and gamepads into party players and queues each player's flap presses
 * with timestamps. PollJoin watches for a fresh press on an unclaimed key or pad and calls Join,
 * which gives the new slot its own one-action input map limited to that device. The action
 * callback finds rising edges with hysteresis and queues their times. Sync runs once per frame: it
 * clears held flags for controls that have been let go, sets LobbyPress, and queues any press the
 * callback missed. All slots, the chosen mode and the series wins are static and shared across the
 * session.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Renrovia
{
    /// <summary>An invited player: a keyboard key or a pad, with its own action map.</summary>
    public sealed class PartySlot
    {
        /// <summary>
        /// Equals the slot's place in Slots when it joins, and names its action map ("Party P1" for
        /// index 0); RemoveLast only removes from the end, so the remaining slots keep matching
        /// indices.
        /// </summary>
        public int Index;
        public InputDevice Device;
        public KeyControl Key;          // null for pads
        public string Label;
        /// <summary>
        /// Times of press edges, taken from the input event time in the callback or from
        /// realtimeSinceStartup in Sync; once 32 are queued, further presses are dropped until the
        /// consumer dequeues or ClearPresses runs.
        /// </summary>
        public readonly Queue<double> Presses = new Queue<double>();
        /// <summary>
        /// The frame of the last press the action callback queued; Sync compares it with the
        /// current frame so a press is not queued twice.
        /// </summary>
        public int LastEventFrame = -1;
        public InputActionMap Map;

        /// <summary>
        /// Latched held state per control for hysteresis: set on a press edge, cleared by the
        /// callback once the value drops below 60% of the threshold, or by Sync once the button
        /// reads as released.
        /// </summary>
        internal readonly Dictionary<InputControl, bool> held = new Dictionary<InputControl, bool>();
        /// <summary>
        /// The Flap action's resolved button controls, polled directly by Sync and Held.
        /// </summary>
        internal readonly List<ButtonControl> buttons = new List<ButtonControl>();
        /// <summary>
        /// True only during the frame in which Sync saw a fresh press from this slot.
        /// </summary>
        public bool LobbyPress;
    }

    /// <summary>
    /// The party layer: the joined players, their input, the chosen mode and
    /// the series wins.
    /// </summary>
    public static class Party
    {
        public const int MaxPlayers = 4;
        public static bool Active;                 // at least one player joined
        /// <summary>Series to take: first party to this many song wins.</summary>
        public const int SeriesWins = 2;
        /// <summary>Chosen in the lobby.</summary>
        public static PartyMode Mode = PartyMode.Coop;
        public static readonly List<PartySlot> Slots = new List<PartySlot>();
        /// <summary>Series wins per slot, across the session.</summary>
        public static readonly int[] Wins = new int[MaxPlayers];

        /// <summary>
        /// ColorOf clamps its index into this table, so there are exactly four colors, one for each
        /// of the MaxPlayers slots.
        /// </summary>
        public static readonly Color[] Colors = {
            new Color(1.00f, 0.82f, 0.40f), // gold   P1
            new Color(0.40f, 0.80f, 1.00f), // sky    P2
            new Color(1.00f, 0.48f, 0.68f), // rose   P3
            new Color(0.52f, 1.00f, 0.66f), // mint   P4
        };

        public static readonly PartyMode[] Modes =
            { PartyMode.Coop, PartyMode.FlockFight, PartyMode.LastWing, PartyMode.Duet, PartyMode.Relay };

        /// <summary>
        /// Any mode without its own case, Coop included, falls through to "CO-OP".
        /// </summary>
        public static string ModeName(PartyMode m)
        {
            switch (m)
            {
                case PartyMode.FlockFight: return "FLOCK FIGHT";
                case PartyMode.LastWing: return "LAST WING";
                case PartyMode.Duet: return "DUET";
                case PartyMode.Relay: return "RELAY";
                default: return "CO-OP";
            }
        }

        public static string ModeLine(PartyMode m)
        {
            switch (m)
            {
                case PartyMode.FlockFight: return "SHARED NOTES. STREAKS WIN DOVES FROM RIVALS. MOST DOVES HOME WINS";
                case PartyMode.LastWing: return "ONE HIT. LAST DOVE FLYING WINS. FIRST TO 2 SONGS";
                case PartyMode.Duet: return "TAKE TURNS EVERY TWO BARS. A FALL COSTS A DOVE";
                case PartyMode.Relay: return "ONE DOVE. THE BUTTON PASSES EACH SECTION. FEWEST FALLS";
                default: return "FLY TOGETHER. ONE DOVE HOME CLEARS IT FOR ALL";
            }
        }

        /// <summary>
        /// FlockFight, LastWing and Duet count as versus; Coop and Relay do not.
        /// </summary>
        public static bool Versus { get { return Mode == PartyMode.FlockFight || Mode == PartyMode.LastWing || Mode == PartyMode.Duet; } }
        public static int Count { get { return Slots.Count; } }
        /// <summary>
        /// Out-of-range indices clamp to an end of the table, e.g. ColorOf(6) gives Colors[3]
        /// (mint) and ColorOf(-1) gives Colors[0] (gold).
        /// </summary>
        public static Color ColorOf(int i) { return Colors[Mathf.Clamp(i, 0, Colors.Length - 1)]; }

        /// <summary>
        /// The four keyboard keys a player can join with, each with its lobby label; PollJoin stops
        /// at the first one pressed, so at most one player joins per frame.
        /// </summary>
        static IEnumerable<(KeyControl, string)> KeyboardKeys(Keyboard kb)
        {
            yield return (kb.spaceKey, "SPACE");
            yield return (kb.enterKey, "ENTER");
            yield return (kb.leftShiftKey, "LEFT SHIFT");
            yield return (kb.rightShiftKey, "RIGHT SHIFT");
        }

        /// <summary>
        /// With a key, reports whether any slot already owns that exact key; with a null key,
        /// reports whether a pad slot (Key null) already owns device d, so players on separate
        /// keyboard keys never block a pad.
        /// </summary>
        public static bool IsBound(InputDevice d, KeyControl key)
        {
            for (int i = 0; i < Slots.Count; ++i)
            {
                if (key != null ? Slots[i].Key == key : Slots[i].Key == null && Slots[i].Device == d) return true;
            }
            return false;
        }

        /// <summary>Input probe for the JOIN screen: a fresh press on any key or
        /// pad button not already taken by the party. Returns the joined slot, or
        /// null. Keys are skipped while Alt is held.</summary>
        public static PartySlot PollJoin()
        {
            // A full party lets no one else join.
            if (Slots.Count >= MaxPlayers) return null;
            Keyboard kb = Keyboard.current;
            // Keys are ignored while either Alt is held, so an Alt+ENTER chord does not add a
            // player; Sync applies the same rule to lobby presses.
            if (kb != null && !kb.leftAltKey.isPressed && !kb.rightAltKey.isPressed)
            {
                foreach ((KeyControl k, string label) in KeyboardKeys(kb))
                {
                    if (k.wasPressedThisFrame && !IsBound(kb, k)) return Join(kb, k, label);
                }
            }
            foreach (Gamepad pad in Gamepad.all)
            {
                // Skips pads that are disconnected or already own a slot. Only south, west, north,
                // right trigger and right shoulder can join, while play also binds the left
                // trigger and left shoulder.
                if (!pad.added || IsBound(pad, null)) continue;
                if (pad.buttonSouth.wasPressedThisFrame || pad.buttonWest.wasPressedThisFrame
                    || pad.buttonNorth.wasPressedThisFrame || pad.rightTrigger.wasPressedThisFrame
                    || pad.rightShoulder.wasPressedThisFrame)
                {
                    return Join(pad, null, PadName(pad));
                }
            }
            return null;
        }

        /// <summary>Short readable name for the pad family.</summary>
        static string PadName(Gamepad pad)
        {
            // Falls back from display name to device name to "PAD", uppercased so the substring
            // checks ignore case.
            string n = (pad.displayName ?? pad.name ?? "PAD").ToUpperInvariant();
            // The label is just a family hint; a name matching neither list gets "PAD A".
            if (n.Contains("DUALSENSE") || n.Contains("DUALSHOCK") || n.Contains("PLAYSTATION")) return "PAD CROSS";
            if (n.Contains("SWITCH") || n.Contains("NINTENDO")) return "PAD B";
            return "PAD A";
        }

        // Pad controls bound to a pad player's flap.
        static readonly string[] PadButtons =
            { "buttonSouth", "buttonWest", "buttonNorth", "rightTrigger", "leftTrigger", "rightShoulder", "leftShoulder" };

        static PartySlot Join(InputDevice device, KeyControl key, string label)
        {
            PartySlot s = new PartySlot { Index = Slots.Count, Device = device, Key = key, Label = label };
            s.Map = new InputActionMap("Party P" + (s.Index + 1));
            InputAction a = s.Map.AddAction("Flap", InputActionType.Button);
            // A keyboard player binds only its own key path, so several players can share one
            // keyboard on different keys; a pad player binds every button in PadButtons.
            if (key != null) a.AddBinding(key.path);
            else foreach (string b in PadButtons) a.AddBinding("<Gamepad>/" + b);
            // Limiting the map to this one device keeps the generic "<Gamepad>/..." bindings from
            // reacting to other players' pads.
            s.Map.devices = new[] { device };
            a.performed += ctx =>
            {
                InputControl c = ctx.control;
                float v = ctx.ReadValue<float>();
                // Press threshold: 0.15 for triggers, the button's own press point for other
                // buttons, and 0.5 otherwise.
                float th = c.name.EndsWith("Trigger") ? 0.15f : (c as ButtonControl)?.pressPointOrDefault ?? 0.5f;
                bool wasHeld = s.held.TryGetValue(c, out bool hv) && hv;
                // Hysteresis example: a trigger becomes held at v ≥ 0.15 and stays held until v
                // drops below 0.09 (0.15 × 0.6), so small jitter near the threshold does not make
                // extra presses.
                bool isHeld = wasHeld ? v >= th * 0.6f : v >= th;
                s.held[c] = isHeld;
                // Only a rising edge (not held before, held now) is queued; repeated performed
                // events while the control stays down are ignored.
                if (!isHeld || wasHeld) return;
                if (s.Presses.Count < 32) s.Presses.Enqueue(ctx.time);
                // Records the frame so Sync can tell this press was already queued.
                s.LastEventFrame = Time.frameCount;
            };
            s.Map.Enable();
            // Keeps the button-type controls the bindings resolved to; Sync and Held poll these
            // instead of waiting for action events.
            foreach (InputControl c in a.controls) if (c is ButtonControl b) s.buttons.Add(b);
            Slots.Add(s);
            return s;
        }

        /// <summary>Adds a bot player with no device.</summary>
        public static void AddBot()
        {
            if (Slots.Count >= MaxPlayers) return;
            // A bot has no device, key or map; the null-conditional disposal in Leave and
            // RemoveLast handles that, Held finds no buttons, and Connected returns false.
            Slots.Add(new PartySlot { Index = Slots.Count, Label = "BOT" });
        }

        /// <summary>
        /// Ends the session: disposes every slot's map and clears the slots, the Active flag and
        /// all series wins.
        /// </summary>
        public static void Leave()
        {
            for (int i = 0; i < Slots.Count; ++i)
            {
                Slots[i].Map?.Disable();
                Slots[i].Map?.Dispose();
            }
            Slots.Clear();
            Active = false;
            for (int i = 0; i < Wins.Length; ++i) Wins[i] = 0;
        }

        /// <summary>
        /// Removes only the newest slot and leaves Wins unchanged.
        /// </summary>
        public static void RemoveLast()
        {
            if (Slots.Count == 0) return;
            PartySlot s = Slots[Slots.Count - 1];
            s.Map?.Disable();
            s.Map?.Dispose();
            Slots.RemoveAt(Slots.Count - 1);
        }

        // ---- lobby (waiting-room) presses: edge-detected per frame ----

        /// <summary>Call once per frame: releases held controls that are up again
        /// and latches which players pressed this frame (Alt+ENTER on an ENTER
        /// player does not count).</summary>
        public static void Sync()
        {
            for (int i = 0; i < Slots.Count; ++i)
            {
                PartySlot s = Slots[i];
                s.LobbyPress = false;
                // Released controls are collected first and reset after the loop, because writing
                // to a dictionary while enumerating it throws.
                List<InputControl> released = null;
                foreach (KeyValuePair<InputControl, bool> h in s.held)
                {
                    if (!h.Value) continue;
                    // A held control counts as released only when it is not pressed and its raw
                    // value is also below 0.05.
                    if (h.Key is ButtonControl hb && !hb.isPressed && hb.ReadValue() < 0.05f)
                    {
                        if (released == null) released = new List<InputControl>();
                        released.Add(h.Key);
                    }
                }
                if (released != null)
                {
                    foreach (InputControl c in released) s.held[c] = false;
                }
                bool any = false;
                for (int b = 0; b < s.buttons.Count; ++b)
                {
                    ButtonControl bc = s.buttons[b];
                    // A fresh press on any bound control of a still-connected device counts for
                    // the slot.
                    if (bc.device != null && bc.device.added && bc.wasPressedThisFrame) { any = true; break; }
                }
                // Only the player who joined on ENTER has the press dropped while Alt is held.
                if (any && s.Key != null && s.Key == (Keyboard.current?.enterKey) &&
                    (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed))
                {
                    any = false;
                }
                if (any) s.LobbyPress = true;
                // A press the action event did not report this frame still goes into the Presses queue.
                if (any && s.LastEventFrame != Time.frameCount && s.Presses.Count < 32)
                {
                    s.Presses.Enqueue(Time.realtimeSinceStartupAsDouble);
                }
            }
        }

        /// <summary>Is the slot's flap control physically held? A polled check,
        /// independent of the press events.</summary>
        public static bool Held(int slot)
        {
            // An out-of-range slot returns false instead of throwing.
            if (slot < 0 || slot >= Slots.Count) return false;
            PartySlot s = Slots[slot];
            for (int i = 0; i < s.buttons.Count; ++i)
            {
                ButtonControl b = s.buttons[i];
                if (b.device != null && b.device.added && b.isPressed) return true;
            }
            return false;
        }

        public static bool AnyPress()
        {
            // Reads the flags Sync set, so it is accurate only after Sync has run this frame.
            for (int i = 0; i < Slots.Count; ++i) if (Slots[i].LobbyPress) return true;
            return false;
        }

        /// <summary>Drops every queued flap press.</summary>
        public static void ClearPresses()
        {
            // The held flags stay as they are, so a button still down will not queue a new press
            // until it is let go and pressed again.
            for (int i = 0; i < Slots.Count; ++i) Slots[i].Presses.Clear();
        }

        public static bool Connected(int slot)
        {
            // False for bots (no device), for out-of-range slots and for devices that have been
            // removed.
            return slot >= 0 && slot < Slots.Count && Slots[slot].Device != null && Slots[slot].Device.added;
        }
    }
}
