using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DravaVia
{
    [Flags]
    public enum ModifierKeys : uint
    {
        /// <summary>
        /// These values match the modifier flags RegisterHotKey expects, so they are passed through
        /// unchanged as fsModifiers.
        /// </summary>
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }

    /// <summary>
    /// Represents a global keyboard hook that triggers events when a specified key combination is pressed.
    /// </summary>
    /// <remarks>KeyboardHook provides functionality to register and unregister global hotkeys, which allows
    /// an application to respond to specific key combinations even when it does not have focus. This is useful for
    /// implementing features such as hotkeys for toggling visibility, launching actions, or controlling background
    /// processes. The class implements IDisposable to ensure that system resources are properly released when the
    /// object is no longer needed. Multiple hotkeys can be registered simultaneously and are all released
    /// together.</remarks>
    public sealed class KeyboardHook : IDisposable
    {
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private Window _window = new Window();
        private int _currentId;

        public KeyboardHook()  {
            _window.KeyPressed += delegate (object sender, KeyPressedEventArgs args) {
                // Re-raised with the hook as sender, so subscribers never see the private Window.
                KeyPressed?.Invoke(this, args);
            };
        }

        public void RegisterHotKey(ModifierKeys modifier, Keys key) {
            // Ids go 1, 2, 3… so the unregister loops can count down from _currentId without
            // storing each id.
            _currentId++;
            if (!RegisterHotKey(_window.Handle, _currentId, (uint)modifier, (uint)key))
                throw new InvalidOperationException("Couldn’t register the hot key: " + modifier + " + " + key);
        }

        public void UnregisterAllHotkeys() {
            for (int i = _currentId; i > 0; i--)
                UnregisterHotKey(_window.Handle, i);
            // The next registration restarts at id 1.
            _currentId = 0;
        }

        public event EventHandler<KeyPressedEventArgs> KeyPressed;

        public void Dispose() {
            // Hotkeys are tied to the window handle, so they are released before it is destroyed.
            for (int i = _currentId; i > 0; i--) {
                UnregisterHotKey(_window.Handle, i);
            }

            _window.Dispose();
        }

        private class Window : NativeWindow, IDisposable
        {
            private static int WM_HOTKEY = 0x0312;

            public Window() {
                // Default CreateParams create an invisible window whose handle owns the hotkeys
                // and receives WM_HOTKEY.
                this.CreateHandle(new CreateParams());
            }

            public event EventHandler<KeyPressedEventArgs> KeyPressed;

            protected override void WndProc(ref Message m) {
                base.WndProc(ref m);

                if (m.Msg == WM_HOTKEY) {
                    // WM_HOTKEY packs the virtual key in the high word of lParam and the modifier
                    // flags in the low word. For example, 0x00700006 gives key 0x70 (F1) and
                    // modifiers 6 (Control | Shift).
                    Keys key = (Keys)(((int)m.LParam >> 16) & 0xFFFF);
                    ModifierKeys modifier = (ModifierKeys)((int)m.LParam & 0xFFFF);

                    KeyPressed?.Invoke(this, new KeyPressedEventArgs(modifier, key));
                }
            }

            public void Dispose()
            {
                DestroyHandle();
            }
        }
    }

    public class KeyPressedEventArgs : EventArgs
    {
        private ModifierKeys _modifier;
        private Keys _key;

        internal KeyPressedEventArgs(ModifierKeys modifier, Keys key)
        {
            _modifier = modifier;
            _key = key;
        }

        public ModifierKeys Modifier
        {
            get { return _modifier; }
        }

        public Keys Key
        {
            get { return _key; }
        }
    }
}
