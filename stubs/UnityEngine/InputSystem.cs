// Stand-in for Unity's Input System (UnityEngine.InputSystem): written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds a keyboard and a gamepad of plain on/off buttons that InputHost presses and releases,
    /// raising the started, performed and canceled events of bound live actions at once rather than
    /// through Unity's event queue and input update. wasPressedThisFrame turns true only at the
    /// next BeginFrame, which also releases a PressButton press a frame later. Key has only Space
    /// and the letters, while Unity's Key has many more members starting with None, so the numbers
    /// behind the names differ.
    /// </summary>
    public enum Key
    {
        Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public class ButtonControl
    {
        internal readonly string path;
        internal bool pendingDown, pressedFrame, releaseNextFrame;

        internal ButtonControl(string path) { this.path = path; }

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => pressedFrame;

        internal void Clear() => isPressed = pendingDown = pressedFrame = releaseNextFrame = false;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) : base("<Keyboard>/" + key.ToString().ToLowerInvariant()) { }
    }

    public class Vector2Control
    {
        internal readonly ButtonControl up, down, left, right;

        internal Vector2Control(string path)
        {
            up = new ButtonControl(path + "/up");
            down = new ButtonControl(path + "/down");
            left = new ButtonControl(path + "/left");
            right = new ButtonControl(path + "/right");
        }

        internal IEnumerable<ButtonControl> Buttons => new[] { up, down, left, right };

        /// <summary>
        /// Each axis is built from two on/off buttons, so it is only -1, 0 or 1 and a diagonal is
        /// not normalized, whereas Unity's stick reads analog values.
        /// </summary>
        public Vector2 ReadValue() => new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f),
            (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
    }

    public class DpadControl : Vector2Control
    {
        internal DpadControl(string path) : base(path) { }
    }

    public class StickControl : Vector2Control
    {
        internal StickControl(string path) : base(path) { }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = Enum.GetValues(typeof(Key)).Cast<Key>().ToDictionary(k => k, k => new KeyControl(k));

        /// <summary>
        /// This property and Gamepad.current are never null here, whereas Unity's are null when no
        /// such device is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => _keys[key];
        public KeyControl yKey => _keys[Key.Y];

        internal IEnumerable<ButtonControl> Controls => _keys.Values;
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();

        public ButtonControl buttonEast { get; } = new ButtonControl("<Gamepad>/buttonEast");
        public ButtonControl buttonSouth { get; } = new ButtonControl("<Gamepad>/buttonSouth");
        public ButtonControl buttonNorth { get; } = new ButtonControl("<Gamepad>/buttonNorth");
        public ButtonControl buttonWest { get; } = new ButtonControl("<Gamepad>/buttonWest");
        public ButtonControl leftShoulder { get; } = new ButtonControl("<Gamepad>/leftShoulder");
        public ButtonControl rightShoulder { get; } = new ButtonControl("<Gamepad>/rightShoulder");
        public ButtonControl leftTrigger { get; } = new ButtonControl("<Gamepad>/leftTrigger");
        public ButtonControl rightTrigger { get; } = new ButtonControl("<Gamepad>/rightTrigger");
        public DpadControl dpad { get; } = new DpadControl("<Gamepad>/dpad");
        public StickControl leftStick { get; } = new StickControl("<Gamepad>/leftStick");

        internal IEnumerable<ButtonControl> Controls =>
            new[] { buttonEast, buttonSouth, buttonNorth, buttonWest, leftShoulder, rightShoulder, leftTrigger, rightTrigger }
                .Concat(dpad.Buttons).Concat(leftStick.Buttons);
    }

    public class InputAction
    {
        internal static readonly List<InputAction> Live = new List<InputAction>();
        private readonly List<ButtonControl> _controls = new List<ButtonControl>();

        /// <summary>
        /// This struct is empty here, so a callback cannot read a value, phase or control the way
        /// Unity's context allows.
        /// </summary>
        public readonly struct CallbackContext { }

        // Unlike Unity's, a new action starts enabled; Disable() silences it.
        private bool _enabled = true;

        public event Action<CallbackContext> started, performed, canceled;

        // binding: a control path such as "<Keyboard>/v" or "<Gamepad>/buttonWest".
        public InputAction(string binding)
        {
            AddBinding(binding);
            Live.Add(this);
        }

        /// <summary>
        /// An unknown path throws here, whereas Unity accepts any path and such a binding resolves
        /// to no controls.
        /// </summary>
        public void AddBinding(string path) => _controls.Add(InputHost.Control(path) ?? throw new ArgumentException("Unknown control path " + path));

        public void Enable() => _enabled = true;

        public void Disable() => _enabled = false;

        public bool IsPressed() => _enabled && _controls.Any(c => c.isPressed);

        internal bool Binds(ButtonControl control) => _controls.Contains(control);

        internal void RaisePress()
        {
            Raise(started);
            Raise(performed);
        }

        internal void RaiseRelease() => Raise(canceled);

        private void Raise(Action<CallbackContext> callbacks)
        {
            if (callbacks == null) return;
            foreach (Action<CallbackContext> callback in callbacks.GetInvocationList())
            {
                try { callback(default); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    // host side
    public static class InputHost
    {
        private static IEnumerable<ButtonControl> All => Keyboard.current.Controls.Concat(Gamepad.current.Controls);

        private static string Normalize(string path) => new string(path.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        // A control by its path ("<Keyboard>/v", "<Gamepad>/dpad/up") or gamepad name ("buttonEast", "dpad/up").
        internal static ButtonControl Control(string path)
        {
            string wanted = Normalize(path);
            return All.FirstOrDefault(c => Normalize(c.path) == wanted || Normalize(c.path) == "gamepad" + wanted);
        }

        // host side: key goes down now (bound actions: started, performed); wasPressedThisFrame in the next frame.
        public static void PressKey(Key key) => Press(Keyboard.current[key]);

        // host side: key goes up now (bound actions: canceled).
        public static void ReleaseKey(Key key) => Release(Keyboard.current[key]);

        // host side: a gamepad button ("buttonEast", "leftShoulder", "dpad/up", "leftStick/left") pressed for one frame.
        public static void PressButton(string name)
        {
            ButtonControl control = Control(name);
            if (control == null || control is KeyControl) throw new ArgumentException("Unknown gamepad button " + name);
            Press(control);
            control.releaseNextFrame = true;
        }

        private static void Press(ButtonControl control)
        {
            if (control.isPressed) return;
            bool[] before = InputAction.Live.Select(a => a.IsPressed()).ToArray();
            control.isPressed = true;
            control.pendingDown = true;
            foreach (var (action, i) in InputAction.Live.ToArray().Select((a, i) => (a, i)))
                if (!before[i] && action.Binds(control) && action.IsPressed()) action.RaisePress();
        }

        private static void Release(ButtonControl control)
        {
            if (!control.isPressed) return;
            bool[] before = InputAction.Live.Select(a => a.IsPressed()).ToArray();
            control.isPressed = false;
            foreach (var (action, i) in InputAction.Live.ToArray().Select((a, i) => (a, i)))
                if (before[i] && action.Binds(control) && !action.IsPressed()) action.RaiseRelease();
        }

        // host side: start of a frame: last frame's presses end, pending ones become this frame's.
        public static void BeginFrame()
        {
            foreach (ButtonControl control in All.ToArray())
            {
                if (control.releaseNextFrame && control.pressedFrame)
                {
                    control.releaseNextFrame = false;
                    Release(control);
                }
                control.pressedFrame = control.pendingDown;
                control.pendingDown = false;
            }
        }

        // host side: every control up, no bound actions.
        public static void Reset()
        {
            foreach (ButtonControl control in All) control.Clear();
            InputAction.Live.Clear();
        }
    }
}
