/*
 * Polls a caller-supplied predicate every 100 ms on a background thread and flips a one-pixel
 * window on or off while it holds. Dispose sets a volatile flag that the loop checks on each pass,
 * then waits a bounded time for the thread to end.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace LiteClip {
    /// <summary>Keeps the screen changing while a capture would otherwise receive no new frames.</summary>
    /// <remarks>
    /// While needed, a tiny, nearly transparent, topmost window at the bottom corner of the screen
    /// is shown and hidden in turn, so the captured picture keeps changing.
    ///
    /// It runs on its own STA thread with its own message loop.
    /// </remarks>
    sealed class Heartbeat : IDisposable {
        volatile bool stop;
        readonly Thread thread;

        public Heartbeat(Rectangle screen, Func<bool> needed) {
            thread = new Thread(delegate () {
                try {
                    using (var dot = new Dot()) {
                        IntPtr handle = dot.Handle;                 // create the HWND on this thread
                        while (!stop) {
                            // While needed is true the dot alternates: it is shown on one pass,
                            // hidden on the next because it is already showing, and so on. Once
                            // needed is false, a visible dot is hidden and stays hidden.
                            bool showing = Native.IsWindowVisible(handle);
                            if (needed() && !showing)
                                Native.SetWindowPos(handle, new IntPtr(-1), screen.Left, screen.Bottom - 1, 1, 1,
                                    0x0010 /*SWP_NOACTIVATE*/ | 0x0040 /*SWP_SHOWWINDOW*/);
                            else if (showing)
                                Native.ShowWindow(handle, 0);          // SW_HIDE
                            // No Application.Run loop owns this form, so DoEvents pumps its
                            // messages.
                            Application.DoEvents();
                            Thread.Sleep(100);
                        }
                    }
                } catch (Exception e) { Log.Write("Heartbeat stopped: " + e.Message); }
            });
            // A background thread, so it cannot keep the process alive on exit.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public void Dispose() {
            stop = true;
            // The join is bounded, so Dispose returns after a second even if the loop is still
            // inside the predicate or a Win32 call.
            thread.Join(1000);
        }

        /// <summary>Bottom corner, one pixel wide, nearly transparent, click-through, not in the taskbar, never focusable.</summary>
        sealed class Dot : Form {
            public Dot() {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                // Manual placement lets SetWindowPos alone decide where the dot appears.
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.Black;
                Opacity = 0.01;
            }
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams {
                get {
                    CreateParams p = base.CreateParams;
                    // These styles keep the dot from taking focus, from showing in Alt+Tab, and
                    // from catching clicks, and keep it above other windows.
                    p.ExStyle |= 0x8000000 | 0x00000080 | 0x00000020 | 0x00000008; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_TOPMOST
                    return p;
                }
            }
        }
    }
}
