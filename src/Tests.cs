/*
 * Runs a scripted pass through the app inside its own WPF Application: it builds the main window
 * off-screen with a clip folder under the output directory, then steps through setup, home, clips,
 * pause, settings and update checks in a fixed order, because each section relies on state the
 * previous one left, such as recording having started or two clips existing. Every check goes
 * through Expect, which counts failures and appends a line to report.txt, and Shot saves PNGs
 * beside it. Waiting is done by Pump and WaitFor, which run nested dispatcher frames so the window
 * keeps rendering and the recorder's events keep arriving on the same thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LiteClip
{
    /// <summary>
    /// Drives the app: switches pages, checks what is on screen, and saves a
    /// picture of every page.
    /// </summary>
    static class Tests
    {
        /// <summary>
        /// Output directory, made absolute; report.txt, the screenshots and the clips folder all go
        /// under it.
        /// </summary>
        static string folder;
        static string report;
        /// <summary>
        /// Count of failed checks in one Run; a crash adds one more, and any non-zero value makes
        /// Run return 1.
        /// </summary>
        static int failed;
        static Ui ui;

        /// <summary>
        /// Used to send a real key press, so the global save key is tested through the system
        /// rather than by calling the app directly.
        /// </summary>
        [DllImport("user32.dll")]
        static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);

        public static int Run(string output)
        {
            folder = Path.GetFullPath(output);
            Directory.CreateDirectory(folder);
            report = Path.Combine(folder, "report.txt");
            // Empties any report left by an earlier run, since every later line is appended.
            File.WriteAllText(report, "");
            string clips = Path.Combine(folder, "clips");
            try
            {
                Application app = new Application();
                // Keeps the app alive when the window is closed near the end, so the check that
                // closing only hides it can still run.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                ui = new Ui(new Settings { ClipFolder = clips, SaveSound = false, Hotkey = System.Windows.Forms.Keys.F23 }, true);
                ui.Window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Places the window far off the left edge so the run doesn't cover the desktop,
                // while it still lays out and renders for screenshots.
                ui.Window.Left = -3000; ui.Window.Top = 0;
                ui.Window.ShowActivated = false; ui.Window.ShowInTaskbar = false;
                ui.Window.Show();
                Pump(900);

                // --- setup ---
                Expect("welcome screen shows on first start", Seen("Welcome"));
                // Before Finish is clicked, no recorder may exist at all.
                Expect("nothing is recorded before setup is finished", ui.Recorder == null);
                Shot("1-welcome");
                Click("Next1"); Shot("2-what-to-record");
                Click("Next2"); Shot("3-save-key");
                Click("Finish");
                Expect("finishing setup closes the welcome screen", !Seen("Welcome"));
                Expect("finishing setup is remembered", Settings.Load().Welcomed);
                Expect("recording starts", WaitFor(() => ui.Recorder != null && ui.Recorder.State == RecorderState.Recording, 30));
                // Lets several seconds of footage build up so the saved clips have content.
                Pump(7000);

                // --- home ---
                Expect("home says it is ready", Read("Headline") == "Ready to clip");
                Click("SaveButton");
                Expect("big button saves a clip", WaitFor(() => !ui.Saving && Count(clips) == 1, 20));
                Expect("save key registers", ui.HotkeyWorks);
                if (ui.HotkeyWorks)
                {
                    Pump(1500);
                    // Presses and releases virtual key 0x86, the code of Keys.F23 bound as the
                    // hotkey above; flag 2 marks the release.
                    keybd_event(0x86, 0, 0, UIntPtr.Zero); keybd_event(0x86, 0, 2, UIntPtr.Zero);
                    Expect("save key saves a clip", WaitFor(() => !ui.Saving && Count(clips) == 2, 20));
                }
                Pump(4000);
                // Only the label changes, so the screenshot shows F8 instead of F23; the bound key
                // stays F23.
                Part<TextBlock>("KeyCap").Text = "F8";
                Shot("4-home");

                // --- my clips ---
                Pick("NavClips"); Pump(2500);
                Expect("both clips are listed", Part<WrapPanel>("AllClips").Children.Count == 2);
                Shot("5-my-clips");
                Press(CardButton("rename"));
                Expect("rename asks for a name", Seen("Dialog"));
                // Windows forbids the question mark in file names, so the check below expects the
                // saved name without it.
                Part<TextBox>("DialogInput").Text = "My best moment?";
                Shot("6-rename");
                Click("DialogOk");
                Expect("clip is renamed", File.Exists(Path.Combine(clips, "My best moment.mp4")));
                // The first delete is cancelled and must leave both files; the second, confirmed,
                // must remove exactly one.
                Press(CardButton("delete"));
                Click("DialogCancel");
                Expect("cancel keeps the clip", Count(clips) == 2);
                Press(CardButton("delete"));
                Click("DialogOk");
                Expect("delete removes one clip", Count(clips) == 1);

                // --- pause ---
                Pick("NavHome");
                Click("PauseButton");
                // Pause must drop the recorder entirely, not just halt it.
                Expect("pause stops recording completely", ui.Recorder == null && Read("Headline") == "Paused");
                Expect("save button is off while paused", Part<Button>("SaveButton").IsEnabled == false);
                Click("PauseButton");
                Expect("resume starts recording again", WaitFor(() => ui.Recorder != null && ui.Recorder.State == RecorderState.Recording, 30));

                // --- settings ---
                Pick("NavSettings"); Pump(500); Shot("7-settings");
                // Each settings change is checked by loading settings afresh, so it must already
                // be written by the time Pick returns.
                Pick("Len60");
                Expect("clip length change is saved", Settings.Load().ClipSeconds == 60);
                Part<CheckBox>("MicToggle").IsChecked = true;
                Expect("microphone switch is saved", Settings.Load().Microphone);
                Part<CheckBox>("MicToggle").IsChecked = false;
                // With 60 seconds chosen, the save button's text is expected to speak of a minute.
                Expect("save button text follows the length", (string)Part<Button>("SaveButton").Content == "Save the last minute");
                Pick("NavPrivacy"); Pump(300); Shot("8-privacy");
                Pick("Look1");
                Pick("NavHome");
                Expect("recording comes back after changes", WaitFor(() => ui.Recorder.State == RecorderState.Recording, 30));
                Pump(2500);
                Shot("9-light");
                Pick("Look2");
                Pump(2500);
                Shot("10-christmas");
                Expect("look is saved", Settings.Load().Look == 2);

                // --- updates ---
                Expect("a newer version counts as newer", Updater.IsNewer("2.1.0", "2.0.5"));
                Expect("an older version doesn't count as newer", !Updater.IsNewer("2.0.1", "2.0.5"));
                Expect("the same version doesn't count as newer", !Updater.IsNewer("2.0.5", "2.0.5"));
                Expect("junk text is never treated as newer", !Updater.IsNewer("not-a-version", "2.0.5"));

                // Refresh makes WorkingSet64 show the current value instead of the one cached when
                // the Process object was made; dividing by 1048576 gives megabytes.
                Process p = Process.GetCurrentProcess(); p.Refresh();
                Note("Memory used by the app: " + (p.WorkingSet64 / 1048576) + " MB");
                ui.Window.Close(); Pump(300);
                // Close is expected to hide the window while the recorder keeps running; Stop then
                // ends recording.
                Expect("closing the window keeps it recording", !ui.Window.IsVisible && ui.Recorder != null);
                ui.Stop();
            }
            catch (Exception ex) { failed++; Note("CRASHED: " + ex); }

            // The final line is always written, even after a crash, and Run returns 0 only when no
            // check failed.
            Note(failed == 0 ? "ALL CHECKS PASSED" : failed + " CHECK(S) FAILED");
            return failed == 0 ? 0 : 1;
        }

        static void Note(string line) { File.AppendAllText(report, line + Environment.NewLine); }
        /// <summary>
        /// The padded prefixes keep the check names aligned in the report.
        /// </summary>
        static void Expect(string what, bool ok) { if (!ok) failed++; Note((ok ? "ok    " : "FAIL  ") + what); }

        /// <summary>
        /// Waits without blocking the UI: a nested dispatcher frame keeps handling input, rendering
        /// and timers until the one-shot timer ends it. Example: Pump(350) returns after about 350
        /// ms with queued events processed.
        /// </summary>
        static void Pump(int milliseconds)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
            timer.Tick += delegate { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        static bool WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 250 ms, so 30 seconds gives 120 tries; time spent in done() and in
            // dispatching makes the real wait somewhat longer.
            for (int i = 0; i < seconds * 4; i++)
            {
                // On success it waits another 600 ms so the UI can settle before the next step.
                if (done()) { Pump(600); return true; }
                Pump(250);
            }
            return false;
        }

        /// <summary>
        /// Looks up named elements in the window; a wrong type throws an invalid cast, and a
        /// missing name gives null.
        /// </summary>
        static T Part<T>(string name) where T : class { return (T)ui.Window.FindName(name); }
        static bool Seen(string name) { return Part<FrameworkElement>(name).Visibility == Visibility.Visible; }
        static string Read(string name) { return Part<TextBlock>(name).Text; }

        static void Press(Button button)
        {
            // Raises Click directly, which skips mouse input and doesn't check IsEnabled, then
            // pumps so handlers and layout can finish.
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Pump(350);
        }
        static void Click(string name) { Press(Part<Button>(name)); }
        /// <summary>
        /// Page and option switches are made by checking a radio button, since the app reacts to
        /// the checked state.
        /// </summary>
        static void Pick(string name) { Part<RadioButton>(name).IsChecked = true; Pump(350); }

        /// <summary>The rename/delete button on the first clip card.</summary>
        static Button CardButton(string tag)
        {
            // Only the first card is searched, and only its StackPanel rows are scanned for a
            // button whose Tag matches.
            Border card = (Border)Part<WrapPanel>("AllClips").Children[0];
            foreach (object child in ((StackPanel)card.Child).Children)
            {
                StackPanel row = child as StackPanel;
                if (row == null) continue;
                foreach (Button button in row.Children)
                    if ((string)button.Tag == tag) return button;
            }
            // A missing button throws, and the catch in Run records that as a crash.
            throw new InvalidOperationException("No button called " + tag);
        }

        static int Count(string clips)
        {
            // Returns 0 when the folder doesn't exist yet, as before the first clip is saved; only
            // .mp4 files count.
            return Directory.Exists(clips) ? Directory.GetFiles(clips, "*.mp4").Length : 0;
        }

        /// <summary>Saves a picture of the window's current contents.</summary>
        static void Shot(string name)
        {
            // The short pump lets pending layout and rendering finish before the capture.
            Pump(250);
            FrameworkElement root = Part<FrameworkElement>("Root");
            // The bitmap takes the root's actual size in whole pixels at 96 DPI, so it matches
            // layout units one to one; a file with the same name is overwritten.
            RenderTargetBitmap picture = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            picture.Render(root);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using (FileStream stream = File.Create(Path.Combine(folder, name + ".png")))
                encoder.Save(stream);
        }
    }
}
