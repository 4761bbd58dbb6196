// Stand-in for Unity's Input System devices and controls: plain state that the host feeds through
// InputFeed (stand-in only). Nothing reads real hardware. A press is seen by wasPressedThisFrame until
// the host calls InputFeed.EndFrame after the frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// Imitates the Input System's devices and actions as plain fields. Each control holds a value
    /// or press flags, InputFeed writes them, and InputAction reads them back on demand through a
    /// fixed set of binding paths. A keyboard and mouse are created on first use of their classes,
    /// while a gamepad or touchscreen appears only after InputFeed connects it.
    /// </summary>
    public class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
    }

    public class ButtonControl : InputControl
    {
        internal bool held, down, up, releaseAtEnd;

        public virtual bool isPressed => held;
        public virtual bool wasPressedThisFrame => down;
        public virtual bool wasReleasedThisFrame => up;
        public float ReadValue() => isPressed ? 1f : 0f;

        internal void Set(bool pressed)
        {
            releaseAtEnd = false;
            if (pressed == held) return;
            held = pressed;
            if (pressed) down = true; else up = true;
        }

        internal void EndFrame()
        {
            down = up = false;
            if (releaseAtEnd) Set(false);
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any key is; pressed this frame when any key went down this frame.</summary>
    public sealed class AnyKeyControl : ButtonControl
    {
        internal Keyboard keyboard;
        public override bool isPressed => keyboard.Any(k => k.isPressed);
        public override bool wasPressedThisFrame => keyboard.Any(k => k.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => keyboard.Any(k => k.wasReleasedThisFrame) && !isPressed;
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public virtual Vector2 ReadValue() => value;
    }

    public class StickControl : Vector2Control
    {
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl { name = "up" };
        public ButtonControl down { get; } = new ButtonControl { name = "down" };
        public ButtonControl left { get; } = new ButtonControl { name = "left" };
        public ButtonControl right { get; } = new ButtonControl { name = "right" };

        public override Vector2 ReadValue()
        {
            var v = new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
            return v.sqrMagnitude > 1f ? v.normalized : v;
        }
    }

    public class TouchControl : InputControl
    {
        public ButtonControl press { get; } = new ButtonControl { name = "press" };
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum GamepadButton
    {
        DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West,
        LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select, LeftTrigger, RightTrigger
    }

    public abstract class InputDevice
    {
        internal readonly List<ButtonControl> buttons = new List<ButtonControl>();

        internal T Button<T>(T control, string name) where T : ButtonControl
        {
            control.name = name;
            control.device = this;
            buttons.Add(control);
            return control;
        }

        internal virtual void EndFrame()
        {
            foreach (var button in buttons) button.EndFrame();
        }
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        private readonly KeyControl[] keys;

        public Keyboard()
        {
            var all = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[all.Length];
            foreach (var key in all)
                if (key != Key.None)
                    keys[(int)key] = Button(new KeyControl { keyCode = key }, char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1));
            anyKey = new AnyKeyControl { name = "anyKey", keyboard = this, device = this };
        }

        public KeyControl this[Key key] => keys[(int)key];
        public AnyKeyControl anyKey { get; }
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];

        internal bool Any(Func<KeyControl, bool> test)
        {
            foreach (var key in keys)
                if (key != null && test(key)) return true;
            return false;
        }

        /// <summary>The key a binding path names, e.g. "upArrow" or "w"; null if there is none.</summary>
        internal KeyControl Find(string name) =>
            Enum.TryParse<Key>(name, true, out var key) && key != Key.None ? this[key] : null;
    }

    /// <summary>Mouse or touchscreen, whichever the host used last.</summary>
    public abstract class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }
        public abstract Vector2Control position { get; }
        public abstract Vector2Control delta { get; }
        public abstract ButtonControl press { get; }
    }

    public sealed class Mouse : Pointer
    {
        public static Mouse current { get; internal set; } = new Mouse();

        private readonly Vector2Control pos = new Vector2Control { name = "position" };
        private readonly Vector2Control move = new Vector2Control { name = "delta" };

        public Mouse()
        {
            leftButton = Button(new ButtonControl(), "leftButton");
            rightButton = Button(new ButtonControl(), "rightButton");
            Pointer.current ??= this;
        }

        public override Vector2Control position => pos;
        public override Vector2Control delta => move;
        public override ButtonControl press => leftButton;
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };

        internal override void EndFrame()
        {
            base.EndFrame();
            move.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }
    }

    public sealed class Touchscreen : Pointer
    {
        public static Touchscreen current { get; internal set; }

        /// <summary>
        /// Only the primary touch exists; Unity's touchscreen also exposes a touches array for
        /// multi-touch.
        /// </summary>
        public Touchscreen()
        {
            Button(primaryTouch.press, "press");
        }

        public TouchControl primaryTouch { get; } = new TouchControl { name = "primaryTouch" };
        public override Vector2Control position => primaryTouch.position;
        public override Vector2Control delta => primaryTouch.delta;
        public override ButtonControl press => primaryTouch.press;

        internal override void EndFrame()
        {
            base.EndFrame();
            primaryTouch.delta.value = Vector2.zero;
        }
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        private readonly Dictionary<GamepadButton, ButtonControl> named = new Dictionary<GamepadButton, ButtonControl>();

        public Gamepad()
        {
            foreach (GamepadButton b in Enum.GetValues(typeof(GamepadButton)))
            {
                named[b] = b switch
                {
                    GamepadButton.DpadUp => Button(dpad.up, "up"),
                    GamepadButton.DpadDown => Button(dpad.down, "down"),
                    GamepadButton.DpadLeft => Button(dpad.left, "left"),
                    GamepadButton.DpadRight => Button(dpad.right, "right"),
                    _ => Button(new ButtonControl(), b.ToString())
                };
            }
        }

        public ButtonControl this[GamepadButton button] => named[button];
        public DpadControl dpad { get; } = new DpadControl { name = "dpad" };
        public StickControl leftStick { get; } = new StickControl { name = "leftStick" };
        public StickControl rightStick { get; } = new StickControl { name = "rightStick" };
        public ButtonControl buttonSouth => named[GamepadButton.South];
        public ButtonControl buttonEast => named[GamepadButton.East];
        public ButtonControl buttonWest => named[GamepadButton.West];
        public ButtonControl buttonNorth => named[GamepadButton.North];
        public ButtonControl startButton => named[GamepadButton.Start];
        public ButtonControl selectButton => named[GamepadButton.Select];
        public ButtonControl leftShoulder => named[GamepadButton.LeftShoulder];
        public ButtonControl rightShoulder => named[GamepadButton.RightShoulder];
    }

    /// <summary>
    /// An action built in code from binding paths such as "&lt;Keyboard&gt;/w" or "&lt;Gamepad&gt;/dpad".
    /// Bindings resolve against the current devices each time the value is read; as in Unity, the
    /// binding with the largest magnitude wins. 2DVector composites are normalised.
    /// </summary>
    public sealed class InputAction : IDisposable
    {
        private sealed class Binding
        {
            public string path;
            public Dictionary<string, string> parts;
        }

        private readonly List<Binding> bindings = new List<Binding>();

        public InputAction(string name = null) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() { enabled = false; bindings.Clear(); }

        public BindingSyntax AddBinding(string path)
        {
            bindings.Add(new Binding { path = path });
            return new BindingSyntax();
        }

        /// <summary>
        /// The composite name is stored but never checked, so every composite is read as a 2D
        /// vector from Up, Down, Left and Right parts; Unity builds the kind the name asks for,
        /// such as a one-dimensional axis.
        /// </summary>
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var binding = new Binding { path = composite, parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
            bindings.Add(binding);
            return new CompositeSyntax(binding.parts);
        }

        /// <summary>
        /// Empty here, unlike Unity's, which offers chaining methods to add processors,
        /// interactions or groups to the binding.
        /// </summary>
        public struct BindingSyntax
        {
        }

        public struct CompositeSyntax
        {
            private readonly Dictionary<string, string> parts;
            internal CompositeSyntax(Dictionary<string, string> parts) { this.parts = parts; }

            public CompositeSyntax With(string part, string path)
            {
                parts[part] = path;
                return this;
            }
        }

        public T ReadValue<T>() where T : struct
        {
            var best = Vector2.zero;
            if (enabled)
            {
                foreach (var binding in bindings)
                {
                    var value = Evaluate(binding);
                    if (value.sqrMagnitude > best.sqrMagnitude) best = value;
                }
            }
            if (typeof(T) == typeof(Vector2)) return (T)(object)best;
            // A float read returns the magnitude of the winning vector; Unity instead throws when
            // the requested type does not match what the controls produce.
            if (typeof(T) == typeof(float)) return (T)(object)best.magnitude;
            throw new NotSupportedException("InputAction.ReadValue<" + typeof(T).Name + ">");
        }

        /// <summary>
        /// The press point is fixed at a magnitude of 0.5, which is 0.25 when squared; Unity takes
        /// it from the action's interactions or the project's default press point.
        /// </summary>
        public bool IsPressed() => enabled && ReadValue<Vector2>().sqrMagnitude > 0.25f;

        private static Vector2 Evaluate(Binding binding)
        {
            if (binding.parts == null) return Resolve(binding.path);
            float Part(string part) => binding.parts.TryGetValue(part, out var path) ? Resolve(path).magnitude : 0f;
            var v = new Vector2(Part("Right") - Part("Left"), Part("Up") - Part("Down"));
            return v.sqrMagnitude > 0f ? v.normalized : v;
        }

        /// <summary>Reads one control path: buttons give their value on x.</summary>
        private static Vector2 Resolve(string path)
        {
            // Only the device and control names listed below resolve, and any other path,
            // including other devices, reads zero, whereas Unity resolves any valid path. A button
            // gives its 0 or 1 on x, so a composite part uses that as its magnitude.
            var slash = path.IndexOf('/');
            if (slash < 0) return Vector2.zero;
            var device = path.Substring(0, slash).Trim('<', '>');
            var control = path.Substring(slash + 1);
            ButtonControl button = null;
            switch (device)
            {
                case "Keyboard":
                    button = Keyboard.current?.Find(control);
                    break;
                case "Gamepad":
                    var pad = Gamepad.current;
                    if (pad == null) return Vector2.zero;
                    if (control == "dpad") return pad.dpad.ReadValue();
                    if (control == "leftStick") return pad.leftStick.ReadValue();
                    if (control == "rightStick") return pad.rightStick.ReadValue();
                    button = control switch
                    {
                        "buttonSouth" => pad.buttonSouth, "buttonEast" => pad.buttonEast, "buttonWest" => pad.buttonWest,
                        "buttonNorth" => pad.buttonNorth, "start" => pad.startButton, "select" => pad.selectButton,
                        "dpad/up" => pad.dpad.up, "dpad/down" => pad.dpad.down, "dpad/left" => pad.dpad.left, "dpad/right" => pad.dpad.right,
                        _ => null
                    };
                    break;
                case "Mouse":
                    if (control == "position") return Mouse.current?.position.ReadValue() ?? Vector2.zero;
                    button = control == "leftButton" ? Mouse.current?.leftButton : control == "rightButton" ? Mouse.current?.rightButton : null;
                    break;
            }
            return new Vector2(button?.ReadValue() ?? 0f, 0f);
        }
    }

    /// <summary>
    /// Stand-in only: how the host and tests drive the devices. A Press or Tap is seen as
    /// wasPressedThisFrame by the next frame only; call EndFrame after every EngineLoop.Tick.
    /// </summary>
    public static class InputFeed
    {
        /// <summary>Holds a key down until Release.</summary>
        public static void Press(Key key) => Keyboard.current?[key].Set(true);
        public static void Release(Key key) => Keyboard.current?[key].Set(false);

        /// <summary>Presses a key for exactly the next frame; it is released at that frame's EndFrame.</summary>
        public static void Tap(Key key) => Tap(Keyboard.current?[key]);

        public static void Press(GamepadButton button) => Gamepad.current?[button].Set(true);
        public static void Release(GamepadButton button) => Gamepad.current?[button].Set(false);
        public static void Tap(GamepadButton button) => Tap(Gamepad.current?[button]);

        public static void SetStick(Vector2 value)
        {
            if (Gamepad.current != null) Gamepad.current.leftStick.value = Vector2.ClampMagnitude(value, 1f);
        }

        /// <summary>Plugs a keyboard in or out (one is present from the start).</summary>
        public static void ConnectKeyboard(bool connected) =>
            Keyboard.current = connected ? Keyboard.current ?? new Keyboard() : null;

        public static void ConnectGamepad(bool connected) =>
            Gamepad.current = connected ? Gamepad.current ?? new Gamepad() : null;

        /// <summary>With a touchscreen connected, pointer feeds go to it; otherwise to the mouse.</summary>
        public static void ConnectTouchscreen(bool connected)
        {
            Touchscreen.current = connected ? Touchscreen.current ?? new Touchscreen() : null;
            Pointer.current = (Pointer)Touchscreen.current ?? Mouse.current;
        }

        public static void ConnectMouse(bool connected)
        {
            Mouse.current = connected ? Mouse.current ?? new Mouse() : null;
            Pointer.current = (Pointer)Touchscreen.current ?? Mouse.current;
        }

        private static Pointer ActivePointer()
        {
            Pointer.current = (Pointer)Touchscreen.current ?? Mouse.current;
            return Pointer.current;
        }

        /// <summary>Moves the active pointer (touch if connected, else mouse), pressed or not.</summary>
        public static void PointerMove(Vector2 screenPosition)
        {
            var pointer = ActivePointer();
            if (pointer == null) return;
            pointer.delta.value += screenPosition - pointer.position.value;
            pointer.position.value = screenPosition;
        }

        public static void PointerDown(Vector2 screenPosition)
        {
            PointerMove(screenPosition);
            Pointer.current?.press.Set(true);
        }

        public static void PointerUp() => Pointer.current?.press.Set(false);

        /// <summary>Down at a point for the next frame, up at that frame's end.</summary>
        public static void PointerTap(Vector2 screenPosition)
        {
            PointerMove(screenPosition);
            Tap(Pointer.current?.press);
        }

        public static void Scroll(Vector2 amount)
        {
            if (Mouse.current != null) Mouse.current.scroll.value += amount;
        }

        /// <summary>Clears this frame's pressed/released flags and ends taps. Call after each tick.</summary>
        public static void EndFrame()
        {
            Keyboard.current?.EndFrame();
            Mouse.current?.EndFrame();
            Touchscreen.current?.EndFrame();
            Gamepad.current?.EndFrame();
        }

        private static void Tap(ButtonControl button)
        {
            if (button == null) return;
            button.Set(true);
            button.releaseAtEnd = true;
        }
    }
}
