/*
 * Shows one click-through notice at the top right of a given screen's working area and closes it
 * after a short delay. The shared current field holds the notice now on screen, so a new call
 * closes it first and at most one is visible at a time. Colours come from the owner window's
 * resources, so the notice follows the app's look.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace LiteClip
{
    /// <summary>
    /// Small notification that appears in the corner of the screen.
    /// </summary>
    static class Toast
    {
        /// <summary>
        /// The notice now showing, or null; set once the new window is placed and cleared by its
        /// own timer.
        /// </summary>
        static Window current;

        /// <summary>Pops up a notification in the top-right corner, then fades away.</summary>
        public static void Pop(Window owner, string heading, string message, bool good, System.Windows.Forms.Screen screen)
        {
            // Any failure is logged and swallowed, so callers never see an exception from a
            // notice.
            try
            {
            if (current != null) current.Close();
            // Starts far off-screen so the user never sees it in the wrong spot before it is
            // measured and moved.
            Window window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                Left = -10000, Top = -10000,
                FontFamily = new FontFamily("Segoe UI")
            };
            Border card = new Border
            {
                Width = 340,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                BorderThickness = new Thickness(2),
                Background = (Brush)owner.Resources["Card"],
                BorderBrush = (Brush)owner.Resources[good ? "Good" : "Warn"]
            };
            StackPanel text = new StackPanel();
            TextBlock head = new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = (Brush)owner.Resources["Text"] };
            TextBlock words = new TextBlock { Text = message, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)owner.Resources["Muted"] };
            text.Children.Add(head); text.Children.Add(words);
            card.Child = text;
            window.Content = card;

            // The extended styles are applied once the native window exists: transparent lets
            // clicks fall through to what lies below, tool window keeps it out of Alt+Tab, and
            // no-activate stops it from taking focus.
            window.SourceInitialized += delegate
            {
                IntPtr handle = new WindowInteropHelper(window).Handle;
                int style = GetWindowLong(handle, GwlExStyle);
                SetWindowLong(handle, GwlExStyle, style | WsExTransparent | WsExToolWindow | WsExNoActivate);
            };

            window.Show();   // size is only known after it has been shown once
            // The screen's working area is in device pixels; TransformFromDevice turns it into WPF
            // units so placement is right on scaled displays. Example: at 150% scaling, a right
            // edge at 1920 pixels becomes 1280.
            Point corner = PresentationSource.FromVisual(window).CompositionTarget.TransformFromDevice
                .Transform(new Point(screen.WorkingArea.Right, screen.WorkingArea.Top));
            window.Left = corner.X - window.ActualWidth - 16;     // top right
            window.Top = corner.Y + 16;
            current = window;

            // Warnings stay 3.8 seconds, longer than the 2.6 seconds for good news.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(good ? 2.6 : 3.8) };
            timer.Tick += delegate
            {
                timer.Stop();
                window.Close();
                // Clears the field only if no newer notice has replaced this one in the meantime.
                if (current == window) current = null;
            };
            timer.Start();
            }
            catch (Exception ex)
            {
                // a plain notice must never end up on the user as a crash
                Log.Write("Popup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Win32 style index and extended style flags used by the SourceInitialized handler.
        /// </summary>
        const int GwlExStyle = -20, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr window, int index, int value);
    }
}
