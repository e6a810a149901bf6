// Stand-in of Unity's Screen and Cursor, and of the Input System package (UnityEngine.InputSystem: Key,
// Keyboard.current, Mouse.current), with the small API the host feeds the input through.
//
// Host API (static class UnityEngine.InputSystem.InputFeed), called between Engine.Frame calls:
//   InputFeed.KeyDown(Key key) / InputFeed.KeyUp(Key key)  press / release a key; both before one frame is a tap
//   InputFeed.Type(string text)                            types text: a KeyDown event per character (text fields)
//   InputFeed.MoveMouse(float x, float y)                  the mouse position in screen pixels, origin bottom left
//   InputFeed.MouseDown(int button) / MouseUp(int button)  0 left, 1 right, 2 middle, at the current position
//   InputFeed.Scroll(float notches)                        the wheel; positive turns it away from the user (up)
// Keyboard.current[key] and Mouse.current read the state as a frame sees it: isPressed is the state now,
// wasPressedThisFrame / wasReleasedThisFrame are true in the next frame after the call. The same calls, in
// their order, become that frame's IMGUI events (GUI.RunFrame), which then ends the frame's input: the
// this-frame flags, the mouse delta and the scroll go back to nothing.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>The game window: 1920x1080 pixels.</summary>
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>The system cursor's state.</summary>
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        Escape, Space, Enter, Tab, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        NumpadPlus, NumpadMinus, NumpadMultiply, NumpadDivide, NumpadEnter, NumpadPeriod,
        Minus, Equals, Comma, Period, Slash, Backslash, Semicolon, Quote, Backquote, LeftBracket, RightBracket,
    }

    /// <summary>The keyboard: a control per key.</summary>
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        internal readonly KeyControl[] keys = new KeyControl[(int)Key.RightBracket + 1];

        Keyboard()
        {
            for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl((Key)i);
        }

        public KeyControl this[Key key] => keys[(int)key];
    }

    /// <summary>The mouse: three buttons, the position (origin bottom left), this frame's movement and scroll.</summary>
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        internal ButtonControl Button(int i) => i == 0 ? leftButton : i == 1 ? rightButton : middleButton;
    }

    /// <summary>Feeds the host's keyboard and mouse into the devices and the IMGUI event queue.</summary>
    public static class InputFeed
    {
        internal static readonly List<Event> queue = new List<Event>();

        public static void KeyDown(Key key)
        {
            if (key == Key.None || Keyboard.current[key].isPressed) return;
            Keyboard.current[key].Set(true);
            Queue(EventType.KeyDown).key = key;
        }

        public static void KeyUp(Key key)
        {
            if (key == Key.None || !Keyboard.current[key].isPressed) return;
            Keyboard.current[key].Set(false);
            Queue(EventType.KeyUp).key = key;
        }

        public static void Type(string text)
        {
            foreach (char c in text) Queue(EventType.KeyDown).character = c;
        }

        public static void MoveMouse(float x, float y)
        {
            var m = Mouse.current;
            Vector2 from = m.position.value;
            m.delta.value = new Vector2(m.delta.value.x + x - from.x, m.delta.value.y + y - from.y);
            m.position.value = new Vector2(x, y);
            for (int b = 0; b < 3; b++)
                if (m.Button(b).isPressed)
                {
                    var e = Queue(EventType.MouseDrag);
                    e.button = b;
                    e.delta = new Vector2(x - from.x, from.y - y);
                    break;
                }
        }

        public static void MouseDown(int button)
        {
            if (Mouse.current.Button(button).isPressed) return;
            Mouse.current.Button(button).Set(true);
            Queue(EventType.MouseDown).button = button;
        }

        public static void MouseUp(int button)
        {
            if (!Mouse.current.Button(button).isPressed) return;
            Mouse.current.Button(button).Set(false);
            Queue(EventType.MouseUp).button = button;
        }

        /// <summary>The device reads 120 per notch, as a wheel does; the IMGUI event's delta.y is 3 per notch towards the user.</summary>
        public static void Scroll(float notches)
        {
            var s = Mouse.current.scroll;
            s.value = new Vector2(s.value.x, s.value.y + notches * 120f);
            Queue(EventType.ScrollWheel).delta = new Vector2(0f, -3f * notches);
        }

        /// <summary>An event at the mouse's GUI position (origin top left) with the modifier keys held now.</summary>
        internal static Event Queue(EventType type)
        {
            var kb = Keyboard.current;
            var p = Mouse.current.position.value;
            var e = new Event
            {
                type = type,
                raw = new Vector2(p.x, Screen.height - p.y),
                shift = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed,
                control = kb[Key.LeftCtrl].isPressed || kb[Key.RightCtrl].isPressed,
                alt = kb[Key.LeftAlt].isPressed || kb[Key.RightAlt].isPressed,
            };
            queue.Add(e);
            return e;
        }

        /// <summary>The frame has read its input: the this-frame flags, delta and scroll are spent.</summary>
        internal static void EndFrame()
        {
            foreach (var k in Keyboard.current.keys) k.EndFrame();
            for (int b = 0; b < 3; b++) Mouse.current.Button(b).EndFrame();
            Mouse.current.delta.value = Mouse.current.scroll.value = new Vector2(0f, 0f);
            queue.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button or key: held now, and whether it went down or up since the last frame.</summary>
    public class ButtonControl
    {
        bool down, pressed, released;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressed;
        public bool wasReleasedThisFrame => released;

        internal void Set(bool on)
        {
            down = on;
            if (on) pressed = true;
            else released = true;
        }

        internal void EndFrame() { pressed = released = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
