/*
 * Finds the top-level windows a person could be playing in, and answers the questions the recorder
 * asks about one window while it records it: whether it still exists, whether it is minimized and
 * how big its picture is. A window is named by its owning program's file name and its title, so a
 * saved choice finds the game again after it restarts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LiteClip {
    /// <summary>One open window, as it was when it was listed.</summary>
    sealed class GameWindow {
        public IntPtr Handle;
        public string Exe = "";             // the owning program's file name, such as "game.exe"
        public string Title = "";
        public Size Size;                   // client area in pixels
        public bool Minimized;
    }

    static class GameWindows {
        delegate bool EnumWindowsProc(IntPtr window, IntPtr data);
        [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr window, StringBuilder text, int max);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr window, out int processId);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] internal static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr window);
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(int access, bool inherit, int processId);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        public static Size ClientSize(IntPtr window) {
            Rect rect;
            GetClientRect(window, out rect);
            return new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        /// <summary>The file name of the program that owns the window, or null when it can't be read.</summary>
        internal static string ExeOf(IntPtr window) {
            int id;
            GetWindowThreadProcessId(window, out id);
            // Limited query rights are enough for the image name and are granted even for most
            // games that run elevated or protected.
            IntPtr process = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, id);
            if (process == IntPtr.Zero) return null;
            try {
                StringBuilder name = new StringBuilder(1024);
                int size = name.Capacity;
                return QueryFullProcessImageName(process, 0, name, ref size) ? Path.GetFileName(name.ToString()) : null;
            } finally { CloseHandle(process); }
        }

        /// <summary>
        /// Visible, titled, top-level windows that aren't tool windows, LiteClip's own or the desktop
        /// shell, in Windows' top-to-bottom order; minimized ones are included.
        /// </summary>
        public static List<GameWindow> List() {
            List<GameWindow> found = new List<GameWindow>();
            int self = Process.GetCurrentProcess().Id;
            IntPtr shell = GetShellWindow();
            EnumWindows(delegate (IntPtr window, IntPtr data) {
                int id;
                GetWindowThreadProcessId(window, out id);
                if (window == shell || id == self || !Native.IsWindowVisible(window)) return true;
                if ((GetWindowLong(window, -20 /*GWL_EXSTYLE*/) & 0x80 /*WS_EX_TOOLWINDOW*/) != 0) return true;
                StringBuilder title = new StringBuilder(512);
                GetWindowText(window, title, title.Capacity);
                string exe = ExeOf(window);
                if (title.Length == 0 || exe == null) return true;
                found.Add(new GameWindow { Handle = window, Exe = exe, Title = title.ToString(), Size = ClientSize(window), Minimized = IsIconic(window) });
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>The open window of that program, preferring the one with the same title; null when none is open.</summary>
        public static GameWindow Find(string exe, string title) {
            GameWindow match = null;
            foreach (GameWindow window in List()) {
                if (!string.Equals(window.Exe, exe, StringComparison.OrdinalIgnoreCase)) continue;
                if (window.Title == title) return window;
                if (match == null) match = window;
            }
            return match;
        }
    }
}
