using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UltrakillTAS
{
    /// <summary>
    /// Input queries that follow ULTRAKILL's InputPatcherPlugin instead of blindly using
    /// UnityEngine.Input. Newer ULTRAKILL releases use Unity's new Input System backend; old
    /// Input.GetKey/GetKeyDown calls can throw and unwind the whole Update/FixedUpdate stack.
    /// </summary>
    internal static class KeyUtil
    {
        /// <summary>
        /// Set once any legacy query throws and never reset, so every later query goes straight to
        /// the Input System.
        /// </summary>
        private static bool _legacyUnavailable;
        private static bool _guiOwnsEscape;
        private static bool _escapeLatch;

        /// <summary>Whether UnityEngine.Input queries still work (they throw under the new backend).</summary>
        public static bool LegacyInputWorks => !_legacyUnavailable;

        /// <summary>Whether Unity Input System's keyboard is present.</summary>
        public static bool NewKeyboardAvailable => Keyboard.current != null;

        public static bool GuiCapturesInput { get; private set; }

        /// <summary>
        /// Once the GUI claims Escape, keep the key blocked until the physical key is released,
        /// even if the GUI stops owning Escape mid-press.
        /// </summary>
        public static void SetGuiCapture(bool captures, bool guiOwnsEscape)
        {
            // Held ignores blocking, so this reads the physical Escape state even while the GUI
            // captures input.
            bool escapeHeld = captures && Held(KeyCode.Escape);
            if (!captures)
            {
                _escapeLatch = false;
            }
            else if (guiOwnsEscape && escapeHeld)
            {
                // The latch is set only while the GUI owns Escape. If the GUI stops owning it
                // mid-press, the latch keeps its last value until the key is released.
                _escapeLatch = true;
            }
            else if (!escapeHeld)
            {
                _escapeLatch = false;
            }

            GuiCapturesInput = captures;
            _guiOwnsEscape = captures && guiOwnsEscape;
        }

        /// <summary>
        /// While capturing, every key except Escape is blocked. Escape is blocked only if the GUI
        /// owns it or the latch is still set.
        /// </summary>
        public static bool IsBlocked(KeyCode key) =>
            GuiCapturesInput && (key != KeyCode.Escape || _guiOwnsEscape || _escapeLatch);

        /// <summary>Hotkeys must not fire while a TAS GUI text field is capturing input.</summary>
        public static bool GameHeld(KeyCode key) => !IsBlocked(key) && Held(key);

        public static bool UserHeld(KeyCode key, bool allowInputSystem)
        {
            if (key == KeyCode.None || IsBlocked(key))
                return false;
            // Unlike Held, a working legacy backend's answer is final here: false does not fall
            // through to the Input System. allowInputSystem only matters once legacy input has
            // failed.
            if (!_legacyUnavailable)
            {
                try
                {
                    return Input.GetKey(key);
                }
                catch (Exception)
                {
                    _legacyUnavailable = true;
                }
            }
            return allowInputSystem && HeldFromInputSystem(key);
        }

        public static bool Held(KeyCode key)
        {
            if (key == KeyCode.None)
                return false;
            // A legacy false still falls through, so a key reported by either backend counts as
            // held.
            if (!_legacyUnavailable)
            {
                try
                {
                    if (Input.GetKey(key))
                        return true;
                }
                catch (Exception)
                {
                    _legacyUnavailable = true;
                }
            }
            return HeldFromInputSystem(key);
        }

        public static bool Down(KeyCode key)
        {
            if (key == KeyCode.None)
                return false;
            if (!_legacyUnavailable)
            {
                try
                {
                    if (Input.GetKeyDown(key))
                        return true;
                }
                catch (Exception)
                {
                    _legacyUnavailable = true;
                }
            }
            return DownFromInputSystem(key);
        }

        private static bool HeldFromInputSystem(KeyCode key)
        {
            if (IsMouseButton(key))
            {
                Mouse mouse = Mouse.current;
                if (mouse == null)
                    return false;
                var button = MouseButtonControl(mouse, key);
                return button != null && button.isPressed;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return false;
            // A KeyCode with no Input System mapping gives Key.None and reads as not pressed.
            Key control = InputPatcher.ToInputSystemKey(key);
            return control != Key.None && keyboard[control].isPressed;
        }

        /// <summary>
        /// Mouse5 and Mouse6 count as mouse buttons but have no control below, so they always read
        /// as not pressed.
        /// </summary>
        private static bool IsMouseButton(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;

        private static UnityEngine.InputSystem.Controls.ButtonControl MouseButtonControl(
            Mouse mouse,
            KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Mouse0:
                    return mouse.leftButton;
                case KeyCode.Mouse1:
                    return mouse.rightButton;
                case KeyCode.Mouse2:
                    return mouse.middleButton;
                case KeyCode.Mouse3:
                    return mouse.backButton;
                case KeyCode.Mouse4:
                    return mouse.forwardButton;
                default:
                    return null;
            }
        }

        private static bool DownFromInputSystem(KeyCode key)
        {
            if (IsMouseButton(key))
            {
                Mouse mouse = Mouse.current;
                if (mouse == null)
                    return false;
                var control = MouseButtonControl(mouse, key);
                return control != null && control.wasPressedThisFrame;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return false;
            Key control2 = InputPatcher.ToInputSystemKey(key);
            return control2 != Key.None && keyboard[control2].wasPressedThisFrame;
        }
    }
}
