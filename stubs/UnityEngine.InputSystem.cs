// Stand-in for Unity's Input System (UnityEngine.InputSystem, .Controls, .LowLevel): a keyboard the game part presses and actions bound to its keys.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public sealed class InputAction : IDisposable
    {
        static readonly List<InputAction> enabled = new List<InputAction>();
        readonly string key;

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            // Only keyboard bindings such as "<Keyboard>/space" exist here.
            key = binding != null && binding.StartsWith("<Keyboard>/") ? binding.Substring("<Keyboard>/".Length) : null;
        }

        public event Action<CallbackContext> performed;

        public void Enable()
        {
            if (!enabled.Contains(this)) enabled.Add(this);
        }

        public void Disable() => enabled.Remove(this);
        public void Dispose() => Disable();

        internal static void Fire(string key, double time)
        {
            foreach (InputAction action in enabled.ToArray())
                if (action.key == key) action.performed?.Invoke(new CallbackContext { time = time });
        }

        public struct CallbackContext
        {
            public double time { get; internal set; }
        }
    }

    public sealed class Keyboard
    {
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();
        readonly List<KeyValuePair<string, double>> presses = new List<KeyValuePair<string, double>>();
        readonly HashSet<string> held = new HashSet<string>();

        static Keyboard()
        {
            Engine.EarlyUpdate += current.Update;
        }

        public static Keyboard current { get; } = new Keyboard();
        public KeyControl escapeKey => Key("escape");

        /// <summary>Host side: the player taps a key now; it is down for the next frame.</summary>
        public void Press(string key) => presses.Add(new KeyValuePair<string, double>(key, Engine.now));

        /// <summary>Host side: the player holds a key down or lets it go.</summary>
        public void Hold(string key, bool down)
        {
            if (down) held.Add(key);
            else held.Remove(key);
        }

        internal KeyControl Key(string name)
        {
            if (!keys.TryGetValue(name, out KeyControl control)) keys[name] = control = new KeyControl();
            return control;
        }

        // The frame's input update: taps since the last frame go down and fire their actions with their own event times.
        void Update()
        {
            foreach (KeyControl control in keys.Values) control.wasPressedThisFrame = false;
            foreach (KeyValuePair<string, double> press in presses.ToArray())
            {
                Key(press.Key).wasPressedThisFrame = true;
                InputAction.Fire(press.Key, press.Value);
            }
            presses.Clear();
            foreach (KeyValuePair<string, KeyControl> pair in keys) pair.Value.isPressed = pair.Value.wasPressedThisFrame || held.Contains(pair.Key);
            foreach (string key in held) Key(key).isPressed = true;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool wasPressedThisFrame { get; internal set; }
        internal bool isPressed { get; set; }
    }

    public sealed class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        public static double currentTime => Engine.now;
    }
}
