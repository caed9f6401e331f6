/*
 * Holds the one system-wide save key. A message-only window receives WM_HOTKEY from Windows and
 * raises Pressed on the thread that made it, which is the UI thread, so handlers can touch the
 * window directly. Registering a new key first drops the old one.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiteClip {
    sealed class HotkeyWindow : NativeWindow, IDisposable {
        const int Id = 1, WmHotkey = 0x0312;
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window, int id, int modifiers, int key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window, int id);

        bool registered;

        public event EventHandler Pressed;

        public HotkeyWindow() {
            CreateHandle(new CreateParams { Parent = new IntPtr(-3) });    // HWND_MESSAGE
        }

        /// <summary>False when another app already holds the key.</summary>
        public bool Register(Keys keys) {
            Unregister();
            int modifiers = 0x4000;                                         // MOD_NOREPEAT
            if ((keys & Keys.Alt) != 0) modifiers |= 1;
            if ((keys & Keys.Control) != 0) modifiers |= 2;
            if ((keys & Keys.Shift) != 0) modifiers |= 4;
            registered = RegisterHotKey(Handle, Id, modifiers, (int)(keys & Keys.KeyCode));
            return registered;
        }

        public void Unregister() {
            if (registered) UnregisterHotKey(Handle, Id);
            registered = false;
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == WmHotkey && Pressed != null) Pressed(this, EventArgs.Empty);
            base.WndProc(ref m);
        }

        public void Dispose() {
            Unregister();
            DestroyHandle();
        }
    }
}
