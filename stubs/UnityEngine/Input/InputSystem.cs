// Stand-in of the engine's input system (Keyboard, Gamepad, button/key/d-pad/stick controls) and of KeyCode, written
// from the plug-in's callers (not the real engine). A host presses controls through InputDriver.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode { None, Escape }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, G, R,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F2, F5, F6, F7, F8, F9, F10, NumpadEnter
    }

    public abstract partial class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public partial class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl gKey => this[Key.G];
        public KeyControl rKey => this[Key.R];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
    }

    public partial class Gamepad
    {
        // No pad is connected until a host connects one (InputDriver.ConnectGamepad).
        public static Gamepad current { get; internal set; }

        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
    }

    // Driver (for hosts and tests): presses keys and pad buttons, moves sticks, connects a pad.
    public static partial class InputDriver
    {
        static readonly List<ButtonControl> touched = new List<ButtonControl>();

        // Pressed now, for the coming frame: wasPressedThisFrame is true until EndFrame, then the key is up again.
        // A key with an IMGUI key code (Escape) also reaches OnGUI as a KeyDown event in that frame.
        public static void Press(Key key)
        {
            Press(Keyboard.current[key]);
            if (key == Key.Escape) IMGUIDriver.KeyDown(KeyCode.Escape);
        }

        public static void Press(ButtonControl control) { Down(control); control.tap = true; }

        // Held down from the coming frame until Release.
        public static void Hold(ButtonControl control) { Down(control); control.tap = false; }

        public static void Release(ButtonControl control) { control.pressed = false; control.tap = false; }

        static void Down(ButtonControl control)
        {
            if (!control.pressed) control.pressedThisFrame = true;
            control.pressed = true;
            if (!touched.Contains(control)) touched.Add(control);
        }

        public static void SetStick(StickControl stick, Vector2 value) => stick.value = value;

        // Called by the frame runner at the end of each frame: clears one-frame flags and lifts pressed-once keys.
        public static void EndFrame()
        {
            foreach (var c in touched)
            {
                c.pressedThisFrame = false;
                if (c.tap) { c.pressed = false; c.tap = false; }
            }
            touched.RemoveAll(c => !c.pressed);
        }

        public static Gamepad ConnectGamepad() => Gamepad.current ??= new Gamepad();
        public static void DisconnectGamepad() => Gamepad.current = null;

        // Every key up, no pad connected.
        public static void Reset()
        {
            touched.Clear();
            Keyboard.current = new Keyboard();
            Gamepad.current = null;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl<float>
    {
        internal bool pressed, pressedThisFrame, tap;
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => pressedThisFrame;
        public override float ReadValue() => pressed ? 1f : 0f;
    }

    public partial class KeyControl : ButtonControl
    {
    }

    public partial class DpadControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public partial class StickControl : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }
}
