/*
 * Builds the whole interface from a XAML window stored as an embedded resource, finds its parts by
 * name, and connects them to a settings object, a Recorder it creates, restarts and disposes, a
 * global hotkey, a tray icon and a clip library. Clicks, radio and check boxes, the hotkey and two
 * timers feed a handful of actions that change settings, save them, restart recording when needed
 * and then call UpdateStatus. UpdateStatus redraws every status text, the progress bar, the banner
 * and the tray icon from the current state. Saving clips and checking for or applying updates run
 * on worker threads that hand their results back through the window's dispatcher. A loading flag
 * stays set while code fills controls, so change handlers don't write settings back or restart
 * recording during that time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace LiteClip {
    // Everything the person sees and does. It lives on top of an engine (Recorder) that
    // has nothing to do with buttons or windows.
    sealed class Ui {
        /// <summary>
        /// The per-user registry key whose named values Windows runs at sign-in; RunName is the
        /// value written and removed under it.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "LiteClip2";
        /// <summary>
        /// Native DWM call used only by ColourTitleBar to set title bar attributes; its return
        /// value is never checked, so a refused attribute leaves the title bar as it was.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        public readonly Window Window;
        readonly Settings settings;
        /// <summary>
        /// Pressed fires SaveClip. The key is unregistered while a new one is being chosen and
        /// disposed in Stop.
        /// </summary>
        readonly HotkeyWindow hotkey = new HotkeyWindow();
        /// <summary>
        /// Fires every 500 ms for the whole run and drives Tick, which refreshes the status and now
        /// and then looks for other copies.
        /// </summary>
        readonly DispatcherTimer clock = new DispatcherTimer();
        /// <summary>
        /// Drives MoveSnow every 45 ms, only while the gold look is shown and the window is active
        /// (see SetMotion).
        /// </summary>
        readonly DispatcherTimer snowfall = new DispatcherTimer();
        /// <summary>
        /// A fixed seed, so the snowflakes get the same sizes, speeds and starting spots on every
        /// run.
        /// </summary>
        readonly Random random = new Random(7);
        /// <summary>
        /// When set, nothing touches the registry, tray, toasts, sounds, other processes or the
        /// update check, deletes skip the Recycle Bin, and animations run as if the window were
        /// active.
        /// </summary>
        readonly bool testing;
        /// <summary>
        /// Game windows in the same order as the TargetBox entries that follow the screens, so an
        /// entry i at or past screenCount maps to targets[i - screenCount]; ListTargets rebuilds
        /// both together.
        /// </summary>
        readonly List<GameWindow> targets = new List<GameWindow>();
        /// <summary>
        /// Matches the WelcomeGames items one to one, except for the placeholder item shown when
        /// the list is empty.
        /// </summary>
        List<GameWindow> welcomeGames = new List<GameWindow>();
        readonly Thumbnails thumbnails;

        /// <summary>
        /// Null before Begin, while paused and after Stop; it is replaced with a new Recorder on
        /// every restart rather than reconfigured.
        /// </summary>
        Recorder recorder;
        System.Windows.Forms.NotifyIcon tray;
        System.Windows.Forms.ToolStripMenuItem trayPause;
        /// <summary>
        /// The gold and recording pair the tray icon was last drawn for, kept as text, so the icon
        /// is only rebuilt when one of them changes.
        /// </summary>
        string trayState;
        /// <summary>
        /// What the shared dialog runs on OK; null for dialogs that only inform.
        /// </summary>
        Action dialogAction;

        bool paused, quitting, capturing, trayHintShown, otherCopy, pulsing;
        /// <summary>
        /// These flags are shared between worker threads and the UI thread.
        /// </summary>
        volatile bool saving, checkingUpdate, applyingUpdate;
        /// <summary>
        /// Set only on the UI thread once a check finds a newer version; while it is non-null, no
        /// further check starts.
        /// </summary>
        UpdateInfo pendingUpdate;
        /// <summary>
        /// Starts true so the handlers wired in the constructor ignore the values ShowSettings puts
        /// into the controls; cleared once the constructor has filled and styled everything.
        /// </summary>
        bool loading = true;
        /// <summary>
        /// Result of the last hotkey registration; false brings up the banner offering another key.
        /// </summary>
        bool hotkeyOk = true;
        /// <summary>
        /// screenCount is the number of screen entries at the top of TargetBox; ticks counts clock
        /// ticks for the occasional copy check.
        /// </summary>
        int screenCount, ticks;
        /// <summary>
        /// Each value is also part of a control name ("Len" plus the seconds, "F" plus the rate,
        /// "WLen" plus the seconds), so these lists and the XAML names must match or Get throws.
        /// </summary>
        static readonly int[] Lengths = { 15, 30, 60, 120, 300 };
        static readonly int[] WelcomeLengths = { 15, 30, 60, 120 };
        static readonly int[] Rates = { 30, 60, 120 };
        /// <summary>
        /// The order matches the columns of each Looks row; ApplyLook puts each colour into the
        /// window's resources under the name at the same position.
        /// </summary>
        static readonly string[] ColourNames = { "Bg", "Side", "Card", "Soft", "Line", "Text", "Muted",
            "Accent", "AccentText", "Link", "Good", "Warn", "Bad" };

        // Calm, spacious and clear. Colours are #RRGGBB so they can be restyled now and again.
        static readonly string[][] Looks = {
            new[] { "#0F1115", "#151821", "#1B1F2A", "#272D3C", "#323949",
                    "#F2F4F8", "#9DA6B8", "#4F6EF2", "#FFFFFF", "#93AAFF",
                    "#3DD68C", "#F5B545", "#F26B6B" },
            new[] { "#F3F4F8", "#FFFFFF", "#FFFFFF", "#E8EBF3", "#D5DAE6",
                    "#171A22", "#566073", "#3D5FE0", "#FFFFFF", "#2F4FC4",
                    "#149A5B", "#A96800", "#CC3B3B" },
            new[] { "#0B2219", "#0F2C20", "#14382A", "#1F4B38", "#2F5F48",
                    "#FFF8E7", "#ACCBB9", "#C8182F", "#FFFFFF", "#F2C14E",
                    "#4FD883", "#F2C14E", "#FF8A8A" },
        };

        public Recorder Recorder { get { return recorder; } }
        public bool Saving { get { return saving; } }
        public bool HotkeyWorks { get { return hotkeyOk; } }

        /// <summary>
        /// Order matters here. The XAML must be loaded before anything calls Get, and Wire must
        /// attach the handlers before ShowSettings fills the controls. Loading stays true through
        /// ApplyLook, so none of that filling counts as a change. The hotkey is only registered in
        /// Begin, so until the welcome steps are finished the key does nothing and nothing is
        /// recorded.
        /// </summary>
        public Ui(Settings settings, bool testing) {
            this.settings = settings;
            this.testing = testing;
            // Main.xaml is read from the assembly's embedded resources; if it is absent, the
            // stream is null and XamlReader.Load throws, so the Ui can't be built at all.
            using (Stream xaml = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Main.xaml"))
                Window = (Window)XamlReader.Load(xaml);
            thumbnails = new Thumbnails(Recorder.FindFfmpeg(), Window.Dispatcher);
            Wire();
            ShowSettings();
            ApplyLook();
            loading = false;

            hotkey.Pressed += delegate { SaveClip(); };
            // In testing there is no tray, so tray stays null and every tray update is skipped.
            if (!testing) CreateTray();

            snowfall.Interval = TimeSpan.FromMilliseconds(45);
            snowfall.Tick += delegate { MoveSnow(); };
            clock.Interval = TimeSpan.FromMilliseconds(500);
            clock.Tick += delegate { Tick(); };
            clock.Start();

            // A first run shows the welcome steps instead, and Begin runs later from
            // FinishWelcome.
            if (settings.Welcomed) Begin(); else ShowStep(1);
            RefreshClips();
            UpdateStatus();
        }

        // Finds a named part of the window
        T Get<T>(string name) where T : class {
            // Throws rather than returning null, so a renamed or mistyped element fails at once
            // with its name instead of causing a null reference later; a part of the wrong type
            // counts as missing too.
            T found = Window.FindName(name) as T;
            if (found == null) throw new InvalidOperationException("Missing part of the window: " + name);
            return found;
        }

        void Text(string name, string value) {
            // Leave it alone when it's already right so screen readers aren't told it changed
            TextBlock block = Get<TextBlock>(name);
            if (block.Text != value) block.Text = value;
        }

        void Display(string name, bool visible) {
            Get<FrameworkElement>(name).Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        void Check(string name) { Get<RadioButton>(name).IsChecked = true; }

        void Click(string name, Action action) {
            Get<Button>(name).Click += delegate { action(); };
        }

        void Picked(string name, Action action) {
            // Ignored while loading, so the Check calls made by ShowSettings and ListTargets don't
            // save settings or restart recording.
            Get<RadioButton>(name).Checked += delegate { if (!loading) action(); };
        }

        void Toggled(string name, Action<bool> action) {
            // One handler serves both events and reads the box's current state; an indeterminate
            // (null) state counts as off.
            CheckBox box = Get<CheckBox>(name);
            RoutedEventHandler handler = delegate { if (!loading) action(box.IsChecked == true); };
            box.Checked += handler;
            box.Unchecked += handler;
        }

        // The tabs all live in the one window and only one page is shown at a time
        void Page(string nav, string page) {
            // Selecting a nav radio button, by a click or by Check from code, is what switches
            // pages; other buttons jump to a page by calling Check on its nav button.
            Get<RadioButton>(nav).Checked += delegate {
                foreach (string name in new[] { "PageHome", "PageClips", "PageSettings", "PagePrivacy" })
                    Display(name, name == page);
                // The clip and target lists are rebuilt on every visit, so they reflect files and
                // windows that changed in the meantime.
                if (page == "PageClips" || page == "PageHome") RefreshClips();
                if (page == "PageSettings") ListTargets();
            };
        }

        /// <summary>
        /// Runs once from the constructor. Changes to length, rate, quality, sound and target
        /// restart the recorder through Changed(true); changes to the look and the save sound only
        /// save.
        /// </summary>
        void Wire() {
            Page("NavHome", "PageHome");
            Page("NavClips", "PageClips");
            Page("NavSettings", "PageSettings");
            Page("NavPrivacy", "PagePrivacy");

            Click("SaveButton", SaveClip);
            Click("PauseButton", PauseOrResume);
            Click("BannerButton", FixBanner);
            Click("ChangeTarget", delegate { Check("NavSettings"); });
            Click("ChangeSound", delegate { Check("NavSettings"); });
            Click("SeeAll", delegate { Check("NavClips"); });
            Click("OpenFolder", OpenClipFolder);
            Click("ChangeFolder", ChooseFolder);
            Click("KeyButton", StartCapture);
            Click("WelcomeKey", StartCapture);
            Click("QuitButton", Quit);
            Click("OpenLog", OpenLog);
            Click("Next1", delegate { ShowStep(2); });
            Click("Back2", delegate { ShowStep(1); });
            Click("Next2", LeaveStep2);
            Click("Back3", delegate { ShowStep(2); });
            Click("Finish", FinishWelcome);
            Click("DialogCancel", CloseDialog);
            Click("DialogOk", AcceptDialog);

            foreach (int length in Lengths) {
                Picked("Len" + length, delegate { settings.ClipSeconds = length; Changed(true); });
            }
            foreach (int rate in Rates) {
                Picked("F" + rate, delegate { settings.Fps = rate; Changed(true); });
            }
            // Quality and look both run from 0 to 2, matching the controls Q0 to Q2 and Look0 to
            // Look2 and the three rows of Looks.
            for (int i = 0; i < 3; i++) {
                // Each handler keeps its own copy of the value, because the for loop's counter is
                // one variable shared by every pass.
                int level = i;
                Picked("Q" + level, delegate { settings.Quality = level; Changed(true); });
                Picked("Look" + level, delegate { settings.Look = level; Changed(false); ApplyLook(); });
            }
            Toggled("AudioToggle", delegate(bool on) { settings.GameAudio = on; Changed(true); });
            Toggled("MicToggle", delegate(bool on) { settings.Microphone = on; Changed(true); });
            Toggled("BeepToggle", delegate(bool on) { settings.SaveSound = on; Changed(false); });
            // Goes to the registry rather than to Settings, so this option isn't stored with the
            // others.
            Toggled("StartupToggle", SetStartsWithWindows);

            ComboBox target = Get<ComboBox>("TargetBox");
            target.DropDownOpened += delegate { ListTargets(); };
            // PickTarget ignores the selection changes ListTargets makes while loading is set.
            target.SelectionChanged += delegate { PickTarget(); };

            ComboBox games = Get<ComboBox>("WelcomeGames");
            games.DropDownOpened += delegate { ListWelcomeGames(); };
            // Picking the game option refreshes the list right away, so it shows the windows open
            // at that moment.
            Get<RadioButton>("PickGame").Checked += delegate { ListWelcomeGames(); games.Visibility = Visibility.Visible; };
            Get<RadioButton>("PickScreen").Checked += delegate { games.Visibility = Visibility.Collapsed; };

            Window.PreviewKeyDown += OnKeyDown;
            Window.PreviewKeyUp += OnKeyUp;
            // Losing focus while a key is being chosen cancels the choice and keeps the current
            // key, registering it again once the welcome steps are done.
            Window.Deactivated += delegate { if (capturing) EndCapture(settings.Hotkey); SetMotion(); };
            // Clips are re-read each time the window gains focus, so files added or removed
            // outside LiteClip show up.
            Window.Activated += delegate { if (!loading) RefreshClips(); SetMotion(); };
            Window.Closing += OnClosing;
            Window.SourceInitialized += delegate { ColourTitleBar(); };
            // Snow and the glow need to stop when the window isn't on screen at all.
            Window.IsVisibleChanged += delegate { SetMotion(); };
            Window.StateChanged += delegate { SetMotion(); };
        }

        /// <summary>
        /// Returns the option closest to value; on a tie the earlier option wins because only a
        /// strictly closer one replaces it. For example, 45 among 15, 30, 60, 120 and 300 gives 30,
        /// and 1000 gives 300. options must not be empty.
        /// </summary>
        static int Nearest(int[] options, int value) {
            int best = options[0];
            foreach (int option in options)
                if (Math.Abs(option - value) < Math.Abs(best - value)) best = option;
            return best;
        }

        // Copies what's saved into the boxes without saving anything back
        void ShowSettings() {
            // Saves and restores the caller's loading value, so the flag stays true afterwards
            // when the constructor calls this and goes back to false when FinishWelcome calls it.
            bool wasLoading = loading;
            loading = true;
            // A saved length or rate that isn't one of the offered values still checks the nearest
            // button, but the saved value itself is left as it is. Quality and Look must be 0 to
            // 2, or Get throws for the missing button.
            Check("Len" + Nearest(Lengths, settings.ClipSeconds));
            Check("F" + Nearest(Rates, settings.Fps));
            Check("Q" + settings.Quality);
            Check("Look" + settings.Look);
            Get<CheckBox>("AudioToggle").IsChecked = settings.GameAudio;
            Get<CheckBox>("MicToggle").IsChecked = settings.Microphone;
            Get<CheckBox>("BeepToggle").IsChecked = settings.SaveSound;
            // The startup state is read from the registry each time, so it reflects changes made
            // outside LiteClip.
            Get<CheckBox>("StartupToggle").IsChecked = !testing && StartsWithWindows();
            Get<CheckBox>("WelcomeMic").IsChecked = settings.Microphone;
            ListTargets();
            loading = wasLoading;
            UpdateTexts();
        }

        /// <summary>
        /// Called after any option changes. The recorder is rebuilt only for options that affect
        /// recording and only when one is running; while paused, the new options take effect on
        /// resume, because StartRecorder builds a fresh Recorder from the settings.
        /// </summary>
        void Changed(bool restart) {
            settings.Save();
            UpdateTexts();
            if (restart && !paused && recorder != null) StartRecorder();
            UpdateStatus();
        }

        /// <summary>
        /// Under a minute gives seconds; otherwise whole minutes with the remainder dropped. 30
        /// gives "30 seconds", 60 gives "minute" (so the button reads "Save the last minute"), 120
        /// gives "2 minutes", and 90 would give "minute".
        /// </summary>
        static string LengthText(int seconds) {
            if (seconds < 60) return seconds + " seconds";
            int minutes = seconds / 60;
            return minutes == 1 ? "minute" : minutes + " minutes";
        }

        void UpdateTexts() {
            string key = KeyNames.Of(settings.Hotkey);
            string length = LengthText(settings.ClipSeconds);
            Text("KeyCap", key);
            // Skipped while capturing, so the "Press a key" prompt stays on both buttons.
            if (!capturing) Get<Button>("KeyButton").Content = Get<Button>("WelcomeKey").Content = key;
            Get<Button>("SaveButton").Content = "Save the last " + length;
            Text("FolderText", settings.ClipFolder);

            // Example: with VideoKbps at 8000 and a 30-second clip, 8000 * 3 / 2 = 12000, times 30
            // = 360000, divided by 8 = 45000, divided by 1000 = 45, shown as 45 MB; any result
            // under 10 shows as 10.
            int worstCase = settings.VideoKbps * 3 / 2 * settings.ClipSeconds / 8 / 1000;
            Text("MemoryText", "The clip waiting in memory takes up to about " +
                Math.Max(10, worstCase) + " MB.");
            Text("PrivacyBuffer", "Only the last " + length + ", held in memory and constantly thrown away. A video file is made only when you save a clip.");
            // A non-empty Game means a single game window is the target; an empty one means a
            // screen.
            Text("TargetSummary", settings.Game.Length > 0 ? "Only " + settings.GameTitle
                                                            : "Your whole screen");
            Text("SoundSummary", settings.GameAudio
                ? (settings.Microphone ? "Computer sound and mic" : "Computer sound, mic off")
                : (settings.Microphone ? "Microphone only" : "No sound"));
            Text("NoClipsHint", "Play something. When a great moment happens, press " + key + ".");
            Text("VersionText", "LiteClip " + Updater.InstalledVersion +
                "  •  Records using FFmpeg, a free open-source video tool.");
        }

        /// <summary>
        /// Titles over 48 characters are cut to their first 46, with trailing spaces dropped, plus
        /// "...", so a 60-character title becomes at most 49 characters; shorter titles pass
        /// unchanged.
        /// </summary>
        static string Short(string text) {
            return text.Length > 48 ? text.Substring(0, 46).TrimEnd() + "..." : text;
        }

        // Every screen plus every window anyone could be playing in. If the game that got
        // saved earlier isn't open, it still appears, marked as such.
        void ListTargets() {
            // Saved and restored as in ShowSettings, so filling the box doesn't reach PickTarget
            // and save the list's own choice back.
            bool wasLoading = loading;
            loading = true;
            ComboBox box = Get<ComboBox>("TargetBox");
            box.Items.Clear();
            targets.Clear();
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            // Remembered so PickTarget can tell a screen entry from a window entry.
            screenCount = screens.Length;
            // A single screen gets a plain label; several get numbers and resolutions, such as
            // "Screen 2 (1920 x 1080)".
            for (int i = 0; i < screens.Length; i++)
                box.Items.Add(screens.Length == 1 ? "My whole screen"
                    : "Screen " + (i + 1) + " (" + screens[i].Bounds.Width + " x " + screens[i].Bounds.Height + ")");

            // -1 means no entry has been found yet for the saved game. A saved screen index past
            // the current screens is clamped, so index 2 with one screen selects entry 0, while
            // the settings keep 2 until a new pick.
            int choice = settings.Game.Length > 0 ? -1 : Math.Min(settings.MonitorIndex, screens.Length - 1);
            GameWindow chosen = settings.Game.Length > 0 ? GameWindows.Find(settings.Game, settings.GameTitle) : null;
            foreach (GameWindow window in GameWindows.List()) {
                // The open window is matched by handle to the one GameWindows.Find returned, so
                // the selected entry is that exact window even if two windows share a title.
                if (chosen != null && window.Handle == chosen.Handle) choice = box.Items.Count;
                targets.Add(window);
                box.Items.Add("Only: " + Short(window.Title));
            }
            // The saved game isn't among the open windows, so an entry for it is added at the end
            // and selected, keeping the choice visible instead of falling back to a screen.
            if (choice < 0) {
                GameWindow saved = new GameWindow { Exe = settings.Game, Title = settings.GameTitle };
                choice = box.Items.Count;
                targets.Add(saved);
                box.Items.Add("Only: " + Short(settings.GameTitle) + " (not open)");
            }
            box.SelectedIndex = choice;
            loading = wasLoading;
        }

        /// <summary>
        /// An index below screenCount is a screen and clears the game; anything else maps through
        /// targets, so with two screens entry 3 is targets[1]. A negative index means nothing is
        /// selected and is ignored.
        /// </summary>
        void PickTarget() {
            if (loading) return;
            int pick = Get<ComboBox>("TargetBox").SelectedIndex;
            if (pick < 0) return;
            if (pick < screenCount) {
                settings.MonitorIndex = pick;
                // Clearing both Game and GameTitle is what makes the rest of the code treat the
                // target as a screen.
                settings.Game = settings.GameTitle = "";
            } else {
                settings.Game = targets[pick - screenCount].Exe;
                settings.GameTitle = targets[pick - screenCount].Title;
            }
            Changed(true);
        }

        void ChooseFolder() {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()) {
                dialog.Description = "Where should clips be saved?";
                dialog.SelectedPath = settings.ClipFolder;
                // Cancelling leaves everything unchanged.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                settings.ClipFolder = dialog.SelectedPath;
                // Only the folder changed, so recording isn't restarted; the clip lists are then
                // read from the new folder.
                Changed(false);
                RefreshClips();
            }
        }

        /// <summary>
        /// True whenever the Run value exists; its contents aren't compared with the current
        /// program path.
        /// </summary>
        static bool StartsWithWindows() {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(RunName) != null;
        }

        void SetStartsWithWindows(bool on) {
            if (testing) return;
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
                    // The path is quoted so a folder with spaces still works, and --minimized is
                    // passed as an argument. Turning the option off deletes the value, and the
                    // false argument means no error when it is already gone.
                    if (on) key.SetValue(RunName, "\"" + Process.GetCurrentProcess().MainModule.FileName + "\" --minimized");
                    else key.DeleteValue(RunName, false);
                }
            } catch (Exception ex) {
                Problem("Windows didn't let LiteClip change that setting.", ex);
            }
        }

        /// <summary>
        /// The welcome overlay covers the main shell, which is hidden while it shows; only the
        /// requested step panel is visible.
        /// </summary>
        void ShowStep(int step) {               // steps 1 to 3
            Display("Welcome", true);
            Get<Grid>("Shell").Visibility = Visibility.Hidden;
            for (int i = 1; i <= 3; i++) Display("Step" + i, i == step);
        }

        // The welcome screen has its own list so starting the walkthrough doesn't move the
        // game target the page behind it is pointing at
        void ListWelcomeGames() {
            // The previous choice is kept by its displayed text; if that entry is gone, IndexOf
            // gives -1 and Math.Max falls back to the first entry.
            ComboBox box = Get<ComboBox>("WelcomeGames");
            string chosen = box.SelectedItem as string;
            welcomeGames = GameWindows.List();
            box.Items.Clear();
            foreach (GameWindow window in welcomeGames) box.Items.Add(Short(window.Title));
            // The placeholder isn't in welcomeGames, so LeaveStep2 sees its index as out of range.
            if (welcomeGames.Count == 0) box.Items.Add("Open your game, then click here again");
            box.SelectedIndex = Math.Max(0, chosen == null ? 0 : box.Items.IndexOf(chosen));
        }

        /// <summary>
        /// Changes the settings in memory only; nothing is saved until FinishWelcome.
        /// </summary>
        void LeaveStep2() {
            if (Get<RadioButton>("PickGame").IsChecked == true) {
                int pick = Get<ComboBox>("WelcomeGames").SelectedIndex;
                // With no selection, or only the placeholder, the list is refreshed and the
                // walkthrough stays on step 2.
                if (pick < 0 || pick >= welcomeGames.Count) { ListWelcomeGames(); return; }
                settings.Game = welcomeGames[pick].Exe;
                settings.GameTitle = welcomeGames[pick].Title;
            } else {
                settings.Game = settings.GameTitle = "";
            }
            settings.Microphone = Get<CheckBox>("WelcomeMic").IsChecked == true;
            // Pre-selects the step 3 length nearest the current setting; 300 seconds maps to 120
            // because WelcomeLengths stops there.
            Check("WLen" + Nearest(WelcomeLengths, settings.ClipSeconds));
            ShowStep(3);
        }

        /// <summary>
        /// Any key being chosen is abandoned first. Welcomed is set and saved before ShowSettings,
        /// Begin and UpdateStatus run, because SaveClip, PauseOrResume, EndCapture and the banner
        /// all check it.
        /// </summary>
        void FinishWelcome() {
            if (capturing) EndCapture(settings.Hotkey);
            // If no length button is checked, ClipSeconds keeps its value.
            foreach (int length in WelcomeLengths)
                if (Get<RadioButton>("WLen" + length).IsChecked == true)
                    settings.ClipSeconds = length;
            settings.Welcomed = true;
            settings.Save();
            Display("Welcome", false);
            Get<Grid>("Shell").Visibility = Visibility.Visible;
            // loading is false at this point, but ShowSettings sets it itself while filling the
            // controls.
            ShowSettings();
            Begin();
            // Switching to Home triggers the page handler, which refreshes the clip list.
            Check("NavHome");
            UpdateStatus();
        }

        void Begin() {
            // A false result shows the banner asking for another key.
            hotkeyOk = hotkey.Register(settings.Hotkey);
            StartRecorder();
            // Only schedules the check, which runs on its own thread after 4 seconds.
            if (!testing) StartUpdateCheck(4000);
        }

        // Looks for a new version quietly, a moment after opening so it never holds start-up up
        void StartUpdateCheck(int delayMs) {
            // Skips when a check is already running or an update is already known, so repeated
            // calls start at most one thread.
            if (checkingUpdate || pendingUpdate != null) return;
            checkingUpdate = true;
            // A background thread, so it doesn't keep the process alive at exit. The wait and the
            // check stay off the UI thread, and pendingUpdate is only written on the UI thread
            // through the dispatcher.
            new System.Threading.Thread(delegate() {
                System.Threading.Thread.Sleep(delayMs);
                UpdateInfo found = Updater.Check();
                checkingUpdate = false;
                // When no newer version is found, nothing changes.
                if (found == null) return;
                Window.Dispatcher.BeginInvoke((Action)delegate {
                    pendingUpdate = found;
                    UpdateStatus();
                });
            }) { IsBackground = true }.Start();
        }

        // Downloads and applies the verified update, then quits. One press only.
        void BeginUpdate() {
            // Ignores a second press while an update is running, and does nothing if no update is
            // known.
            if (applyingUpdate || pendingUpdate == null) return;
            applyingUpdate = true;
            // Taken on the UI thread, so the worker uses a fixed copy.
            UpdateInfo info = pendingUpdate;
            UpdateStatus();
            new System.Threading.Thread(delegate() {
                string error = null;
                try {
                    // Apply only runs if the download returned without throwing; any exception
                    // from either step is logged and reported.
                    string downloaded = Updater.DownloadVerified(info);
                    Updater.Apply(downloaded);
                } catch (Exception ex) {
                    error = ex.Message;
                    Log.Write("Update failed: " + ex);
                }
                Window.Dispatcher.BeginInvoke((Action)delegate {
                    // On success the app quits straight away.
                    if (error == null) { Quit(); return; }
                    applyingUpdate = false;
                    // Passing null as the action makes this a message with only an OK button.
                    Ask("Update didn't finish", "LiteClip is still your current version. " + error, null, "OK", null);
                    UpdateStatus();
                });
            }) { IsBackground = true }.Start();
        }

        // ---- recording ------------------------------------------------------------------

        void StartRecorder() {
            // Always disposes the old recorder first and then builds a new one from the current
            // settings, so every option change takes effect by replacement.
            StopRecorder();
            recorder = new Recorder(settings);
            recorder.Start();
        }

        void StopRecorder() {
            // Waits on the calling thread for up to 100 × 50 ms = 5 seconds for a save in progress
            // to finish before disposing the recorder it reads from, then disposes anyway. When
            // called on the UI thread, the window doesn't respond during that wait.
            for (int i = 0; saving && i < 100; i++) System.Threading.Thread.Sleep(50);
            if (recorder != null) recorder.Dispose();
            recorder = null;
        }

        void PauseOrResume() {
            // Ignored during a save, because stopping would dispose the recorder the save reads
            // from, and before the welcome steps are done, when no recorder exists.
            if (saving || !settings.Welcomed) return;
            // When recording has failed and isn't paused, the press means retry: paused stays
            // false and a fresh recorder starts.
            if (!paused && recorder != null && recorder.State == RecorderState.Failed)
                StartRecorder();   // Try again after a failure
            else {
                paused = !paused;
                if (paused) StopRecorder(); else StartRecorder();
            }
            UpdateStatus();
        }

        void SaveClip() {
            // Also ignored while a new key is being chosen and before the welcome steps are
            // finished.
            if (saving || capturing || !settings.Welcomed) return;
            // Kept in a local so the worker keeps using this recorder even if a restart replaces
            // the field.
            Recorder active = recorder;
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            // The toast appears on the chosen screen, clamped to the last one if screens were
            // removed; with a game target, MonitorIndex still decides.
            System.Windows.Forms.Screen screen = screens[Math.Min(settings.MonitorIndex, screens.Length - 1)];
            if (paused || active == null || !active.CanSave) {
                // Reasons are checked in order: paused, then waiting for the game, and otherwise
                // still starting up, which also covers a failed recorder.
                string why = paused ? "Recording is paused."
                    : active != null && active.State == RecorderState.Waiting
                        ? "Your game isn't open yet."
                        : "Give it a few seconds to get ready.";
                if (!testing) Toast.Pop(Window, "Can't save yet", why, false, screen);
                return;
            }
            // Set on the UI thread before the worker starts, so a second press arriving now is
            // ignored by the check above.
            saving = true;
            UpdateStatus();             // The button greys out while the tones play

            // With a game target, the clip is named after the cleaned game name; with a screen
            // target, ClipSaver supplies the current game's name.
            string name = settings.Game.Length > 0 ? ClipSaver.CleanName(settings.Game) : ClipSaver.CurrentGameName();
            // Read now, so settings changed during the save don't affect it.
            int seconds = settings.ClipSeconds;
            string folder = settings.ClipFolder;
            // A foreground thread (the default), so a save that is still running keeps the process
            // alive until it ends.
            System.Threading.Thread thread = new System.Threading.Thread(delegate() {
                string error = null;
                double length = 0;
                // length receives the saved clip's duration in seconds, which the toast shows
                // rounded.
                try { ClipSaver.Save(active, seconds, folder, name, out length); }
                catch (Exception ex) { error = ex.Message; Log.Write("Save failed: " + ex); }
                // Cleared before the dispatcher call, so the UI sees the save as over when it
                // refreshes.
                saving = false;
                Window.Dispatcher.BeginInvoke((Action)delegate {
                    if (error == null) {
                        if (!testing) {
                            // Look 2 uses its own toast title and its own sound.
                            Toast.Pop(Window, settings.Look == 2 ? "Clip wrapped up!" : "Clip saved",
                                (int)Math.Round(length) + " seconds saved to My clips", true, screen);
                            if (settings.SaveSound) Sounds.Play(settings.Look == 2);
                        }
                        // The new clip appears in the lists straight away.
                        RefreshClips();
                    } else if (!testing) Toast.Pop(Window, "Clip not saved", error, false, screen);
                    UpdateStatus();
                });
            });
            thread.Start();
        }

        void Tick() {
            // Looking for another copy of LiteClip is slow, so only look now and then.
            // The two would share the same hotkey and double the work the PC does.
            if (!testing && ticks++ % 8 == 0) otherCopy = OtherCopies().Count > 0;
            UpdateStatus();
        }

        /// <summary>
        /// Matches by process name, so any running LiteClip process other than this one counts,
        /// wherever it was started from.
        /// </summary>
        static List<Process> OtherCopies() {
            List<Process> found = new List<Process>();
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName("LiteClip"))
                if (process.Id != self) found.Add(process);
            return found;
        }

        // The banner's button, which appears when something needs fixing
        void FixBanner() {
            // Same priority as the banner in UpdateStatus (another copy, then the save key, then
            // the update), so the button acts on the message it shows.
            if (otherCopy) { CloseOtherCopies(); return; }
            if (!hotkeyOk) { Check("NavSettings"); StartCapture(); return; }
            BeginUpdate();
        }

        void CloseOtherCopies() {
            foreach (Process process in OtherCopies()) {
                // Each copy gets up to 3 seconds to exit; failures are logged and the remaining
                // copies are still tried.
                try { process.Kill(); process.WaitForExit(3000); }
                catch (Exception ex) { Log.Write("Could not close the other copy: " + ex.Message); }
            }
            // Checked again because a copy may have survived; the key is registered again because
            // the closed copy may have held it.
            otherCopy = OtherCopies().Count > 0;
            hotkeyOk = hotkey.Register(settings.Hotkey);
            UpdateStatus();
        }

        /// <summary>
        /// Recomputes everything shown from paused, the recorder state, saving and the banner
        /// flags. It runs on every clock tick as well as after nearly every action, and Text only
        /// writes strings that changed. A pause or a missing recorder takes precedence over the
        /// recorder's own state.
        /// </summary>
        void UpdateStatus() {
            string key = KeyNames.Of(settings.Hotkey);
            string length = LengthText(settings.ClipSeconds);
            string headline, subline, barText = "", state, dot, pauseText = "Pause recording";
            bool canSave = false, recording = false;
            double fill = 0;

            if (paused || recorder == null) {
                headline = "Paused"; subline = "Nothing is being recorded right now.";
                state = "Paused"; dot = "Muted"; pauseText = "Resume recording";
            } else if (recorder.State == RecorderState.Recording) {
                recording = true;
                // Saving is offered only in this branch and in Waiting when the recorder allows
                // it, and never while a save is running.
                canSave = !saving;
                headline = saving ? "Saving your clip..." : "Ready to clip";
                subline = "LiteClip is keeping your last " + length + " ready. Nothing is saved until you ask.";
                state = "Recording";
                dot = "Good";
                // For example, 12 of 30 seconds buffered gives a bar 0.4 full and "12 of 30
                // seconds ready"; from 28.5 seconds on it reads "Full clip ready". Values past the
                // clip length are clamped to a full bar.
                double seconds = recorder.BufferedSeconds;
                fill = Math.Max(0, Math.Min(1, seconds / settings.ClipSeconds));
                barText = seconds >= settings.ClipSeconds - 1.5 ? "Full clip ready"
                    : (int)seconds + " of " + settings.ClipSeconds + " seconds ready";
            } else if (recorder.State == RecorderState.Waiting) {
                canSave = recorder.CanSave && !saving;
                headline = "Waiting for your game";
                // GameMinimized decides whether the text asks to switch back to the game or to
                // open it.
                subline = (recorder.GameMinimized ? "Switch back to " : "Open ") +
                          Short(settings.GameTitle) + " and recording starts by itself. Nothing else gets recorded.";
                state = "Waiting"; dot = "Warn";
            } else if (recorder.State == RecorderState.Failed) {
                headline = "Can't record right now"; subline = recorder.LastError;
                state = "Not recording"; dot = "Bad";
                pauseText = "Try again";
            } else {
                // Any other state is shown as starting up.
                headline = "Getting ready..."; subline = "This only takes a few seconds.";
                state = "Starting"; dot = "Warn";
            }

            Text("Headline", headline);
            Text("Subline", subline);
            Text("SideStatus", state);
            Text("BarText", barText);
            // Brushes are bound by resource name, so the dots pick up a later look change without
            // another call.
            Get<Ellipse>("Dot").SetResourceReference(Shape.FillProperty, dot);
            Get<Ellipse>("SideDot").SetResourceReference(Shape.FillProperty, dot);
            Get<Ellipse>("Halo").SetResourceReference(Shape.FillProperty, dot);
            // Star widths split the bar in proportion, so a fill of 0.4 gives the filled column
            // 0.4* and the empty one 0.6*.
            Get<ColumnDefinition>("BarFull").Width = new GridLength(fill, GridUnitType.Star);
            Get<ColumnDefinition>("BarEmpty").Width = new GridLength(1 - fill, GridUnitType.Star);
            Get<Button>("SaveButton").IsEnabled = canSave;
            Get<Button>("PauseButton").Content = pauseText;

            // Only one banner shows at a time: another copy first, then a failed hotkey (hidden
            // while a new key is being chosen), then an available update.
            if (settings.Welcomed && otherCopy) {
                Text("BannerText", "Another LiteClip is open too, probably your old one. Running both slows your PC, and only one can use " + key + ".");
                Get<Button>("BannerButton").Content = "Close the other one";
                Get<Button>("BannerButton").IsEnabled = true;
                Display("Banner", true);
            } else if (settings.Welcomed && !hotkeyOk && !capturing) {
                Text("BannerText", "Another app is using " + key + ", so your save key won't work yet.");
                Get<Button>("BannerButton").Content = "Pick another key";
                Get<Button>("BannerButton").IsEnabled = true;
                Display("Banner", true);
            } else if (settings.Welcomed && pendingUpdate != null) {
                Text("BannerText", (applyingUpdate
                    ? "Downloading LiteClip " + pendingUpdate.Version + "..."
                    : "LiteClip " + pendingUpdate.Version + " is out. " + pendingUpdate.Notes));
                Get<Button>("BannerButton").Content = applyingUpdate ? "Downloading..." : "Update now";
                Get<Button>("BannerButton").IsEnabled = !applyingUpdate;
                Display("Banner", true);
            } else {
                Display("Banner", false);
            }

            if (tray != null) {
                // The icon depends only on the gold look and on recording, combined into a text
                // key, so a new icon is made only when either changes.
                bool gold = settings.Look == 2;
                string iconState = gold + "|" + recording;
                if (iconState != trayState) {
                    trayState = iconState;
                    System.Drawing.Icon old = tray.Icon;
                    // The first call finds trayState null, so it also creates the first icon and
                    // makes the tray visible; the old icon is disposed only after the new one is
                    // in place.
                    tray.Icon = Art.TrayIcon(gold, recording);
                    tray.Visible = true;
                    if (old != null) old.Dispose();
                }
                string tip = "LiteClip - " + state;        // Short enough not to be cut off
                if (tray.Text != tip) tray.Text = tip;
                trayPause.Text = paused ? "Resume recording" : "Pause recording";
            }
        }

        // ---- pressing a new save key ----------------------------------------------------

        void StartCapture() {
            // Until EndCapture runs, every key press in the window goes to Capture and the save
            // key is not registered.
            capturing = true;
            hotkey.Unregister();   // So the key you're choosing doesn't also save a clip
            Get<Button>("KeyButton").Content = Get<Button>("WelcomeKey").Content = "Press a key...  (Esc cancels)";
            KeyHint(null);
        }

        /// <summary>
        /// Both the settings page and the welcome page have a hint line; null clears and hides
        /// both.
        /// </summary>
        void KeyHint(string message) {
            foreach (string name in new[] { "KeyHint", "WelcomeKeyHint" }) {
                Text(name, message ?? "");
                Display(name, message != null);
            }
        }

        void EndCapture(System.Windows.Forms.Keys keys) {
            capturing = false;
            settings.Hotkey = keys;
            // During the welcome steps the key is only stored; FinishWelcome saves it and Begin
            // registers it.
            if (settings.Welcomed) { settings.Save(); hotkeyOk = hotkey.Register(keys); }
            KeyHint(null);
            UpdateTexts();
            UpdateStatus();
        }

        void Capture(Key pressed) {
            // Presses of modifier keys alone are skipped, so capture waits for the main key and
            // takes the modifiers held at that moment.
            if (pressed == Key.LeftCtrl || pressed == Key.RightCtrl || pressed == Key.LeftShift ||
                pressed == Key.RightShift || pressed == Key.LeftAlt || pressed == Key.RightAlt ||
                pressed == Key.LWin || pressed == Key.RWin) return;
            if (pressed == Key.Escape) { EndCapture(settings.Hotkey); return; }
            // The WPF key becomes a Windows virtual-key code, the same number
            // System.Windows.Forms.Keys uses, and held modifiers are added as flags, so F8 pressed
            // with Ctrl held gives Keys.F8 | Keys.Control.
            System.Windows.Forms.Keys keys = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(pressed);
            ModifierKeys held = Keyboard.Modifiers;
            if ((held & ModifierKeys.Control) != 0) keys |= System.Windows.Forms.Keys.Control;
            if ((held & ModifierKeys.Alt) != 0) keys |= System.Windows.Forms.Keys.Alt;
            if ((held & ModifierKeys.Shift) != 0) keys |= System.Windows.Forms.Keys.Shift;
            // A rejected key leaves capture running with a hint, so the next press is tried
            // instead.
            if (KeyNames.UsedForPlaying(keys)) {
                KeyHint("You need " + KeyNames.Of(keys) + " for playing and typing. Try something like F8 or Page Down.");
                return;
            }
            EndCapture(keys);
        }

        /// <summary>
        /// Preview events arrive before any control sees the key, so during capture no button or
        /// box reacts to it.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e) {
            if (capturing) {
                e.Handled = true;
                // With Alt held, or for F10, WPF reports Key.System and puts the real key in
                // SystemKey.
                Capture(e.Key == Key.System ? e.SystemKey : e.Key);
                return;
            }
            // Outside capture, keys only matter while the dialog is shown: Escape cancels it, and
            // Enter accepts it only when the text box has focus.
            if (Get<Grid>("Dialog").Visibility != Visibility.Visible) return;
            if (e.Key == Key.Escape) { CloseDialog(); e.Handled = true; }
            else if (e.Key == Key.Return && Get<TextBox>("DialogInput").IsKeyboardFocused) { AcceptDialog(); e.Handled = true; }
        }

        void OnKeyUp(object sender, KeyEventArgs e) {
            // PrintScreen only arrives on key-up
            if (capturing && e.Key == Key.Snapshot) { e.Handled = true; Capture(Key.Snapshot); }
        }

        // ---- the clip library -----------------------------------------------------------

        void RefreshClips() {
            // The size total counts every clip, but only the first 60 become cards in All clips
            // and the first 3 in Recent, in the order ClipLibrary.List returns them.
            List<Clip> clips = ClipLibrary.List(settings.ClipFolder);
            WrapPanel all = Get<WrapPanel>("AllClips");
            WrapPanel recent = Get<WrapPanel>("RecentClips");
            all.Children.Clear(); recent.Children.Clear();

            long bytes = 0;
            foreach (Clip clip in clips) bytes += clip.Bytes;
            for (int i = 0; i < clips.Count && i < 60; i++) all.Children.Add(ClipCard(clips[i], true));
            for (int i = 0; i < clips.Count && i < 3; i++) recent.Children.Add(ClipCard(clips[i], false));

            Display("NoClips", clips.Count == 0);
            Display("RecentHeader", clips.Count > 0);
            // Whole megabytes, at least 1: clips totalling 500 KB still read "1 MB", and 3.5 MB of
            // clips reads "3 MB".
            Text("ClipCount", clips.Count == 0
                ? "Your saved moments show up here."
                : clips.Count + (clips.Count == 1 ? " clip" : " clips") + ", " +
                  Math.Max(1, bytes / 1048576) + " MB" +
                  (clips.Count > 60 ? ". Showing the newest 60." : ""));
        }

        /// <summary>
        /// Builds one card in code, with colours taken from resource references so they follow the
        /// look. withButtons adds Show file, Rename and Delete and a smaller bottom margin, for the
        /// All clips page; Recent cards have none of these.
        /// </summary>
        FrameworkElement ClipCard(Clip clip, bool withButtons) {
            Border card = new Border {
                Width = 204,
                Margin = new Thickness(0, 0, 12, 12),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "Card");
            card.SetResourceReference(Border.BorderBrushProperty, "Line");

            StackPanel stack = new StackPanel();
            card.Child = stack;

            // A dark placeholder that stays until the thumbnail arrives.
            Border picture = new Border {
                Height = 108,
                CornerRadius = new CornerRadius(11, 11, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(10, 12, 16)),
            };
            Grid pictureGrid = new Grid();
            picture.Child = pictureGrid;
            Border circle = new Border {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            };
            TextBlock icon = new TextBlock {
                Text = "\uE768", FontFamily = (FontFamily)Window.FindResource("Icons"),
                FontSize = 16, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            circle.Child = icon;
            pictureGrid.Children.Add(circle);

            Border badge = new Border {
                Background = new SolidColorBrush(Color.FromArgb(185, 0, 0, 0)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed,
            };
            TextBlock time = new TextBlock { FontSize = 11.5, Foreground = Brushes.White };
            badge.Child = time;
            pictureGrid.Children.Add(badge);

            // The whole picture acts as the play button and opens the file with its default app.
            Button play = new Button {
                Style = (Style)Window.FindResource("Bare"),
                Content = picture,
                ToolTip = "Play",
                Tag = "play",
            };
            play.Click += delegate { Open(clip.File); };
            stack.Children.Add(play);

            TextBlock title = new TextBlock {
                Text = clip.Title, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = System.IO.Path.GetFileName(clip.File),
                Margin = new Thickness(12, 6, 12, 0),
            };
            stack.Children.Add(title);

            TextBlock details = new TextBlock {
                Text = clip.Details, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(12, 1, 12, withButtons ? 4 : 10),
            };
            details.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            stack.Children.Add(details);

            if (withButtons) {
                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 8) };
                actions.Children.Add(CardButton("Show file", "show", delegate { ShowInFolder(clip.File); }));
                actions.Children.Add(CardButton("Rename", "rename", delegate { AskRename(clip); }));
                actions.Children.Add(CardButton("Delete", "delete", delegate { AskDelete(clip); }));
                stack.Children.Add(actions);
            }

            // The real frame replaces the picture when FFmpeg has produced it
            thumbnails.Request(clip, delegate(Preview preview) {
                picture.Background = new ImageBrush(preview.Picture) { Stretch = Stretch.UniformToFill };
                if (preview.Seconds > 0) {
                    // The duration is rounded to whole seconds and shown as m:ss, so 75.4 seconds
                    // shows "1:15"; no badge appears for a zero length.
                    int whole = (int)Math.Round(preview.Seconds);
                    time.Text = (whole / 60) + ":" + ((whole % 60).ToString("00"));
                    badge.Visibility = Visibility.Visible;
                }
            });
            return card;
        }

        Button CardButton(string text, string tag, Action action) {
            Button button = new Button {
                Style = (Style)Window.FindResource("LinkButton"),
                Content = text, Tag = tag, FontSize = 12.5,
                Margin = new Thickness(0, 0, 4, 0),
            };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// The current title is offered pre-selected, and the new name is read from the box when
        /// Rename is pressed. The list is refreshed whether or not the rename worked.
        /// </summary>
        void AskRename(Clip clip) {
            Ask("Rename clip", "Give it a name you'll remember.", clip.Title, "Rename", delegate {
                // An exception from the rename is logged and shown instead of escaping the click
                // handler.
                try { ClipLibrary.Rename(clip.File, Get<TextBox>("DialogInput").Text); }
                catch (Exception ex) { Problem("Couldn't rename that clip. If it's playing, close it and try again.", ex); }
                RefreshClips();
            });
        }

        // Deleting goes to the Recycle Bin, so it's recoverable and doesn't need a scary warning
        void AskDelete(Clip clip) {
            Ask("Delete this clip?", "\"" + clip.Title + "\" will go to the Recycle Bin, so you can get it back if you change your mind.", null, "Delete", delegate {
                try {
                    // In testing the file is removed directly, without going through the Recycle
                    // Bin.
                    if (testing) File.Delete(clip.File);
                    else FileSystem.DeleteFile(clip.File, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                } catch (Exception ex) { Problem("Couldn't delete that clip. If it's playing, close it and try again.", ex); }
                RefreshClips();
            });
        }

        void Open(string path) {
            // Starting a file path opens it with whatever app Windows associates with its type.
            try { Process.Start(path); }
            catch (Exception ex) { Problem("Windows couldn't open that.", ex); }
        }

        void ShowInFolder(string path) {
            // Opens Explorer with the file selected; the path is quoted so spaces survive.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch (Exception ex) { Problem("Windows couldn't open the folder.", ex); }
        }

        void OpenClipFolder() {
            try {
                // The folder is created first, so it opens even before the first clip is saved.
                Directory.CreateDirectory(settings.ClipFolder);
                Process.Start(settings.ClipFolder);
            } catch (Exception ex) { Problem("Windows couldn't open the folder.", ex); }
        }

        void OpenLog() {
            // The log is looked for next to the program, not in the clip folder.
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "liteclip.log");
            if (File.Exists(path)) Open(path);
            else Ask("Nothing to show", "LiteClip hasn't written anything to its log yet.", null, "OK", null);
        }

        // ---- dialogs --------------------------------------------------------------------

        void Ask(string title, string text, string input, string ok, Action action) {
            // Drives the single dialog overlay inside the window. A null input hides the text box,
            // and a null action makes it a message with only OK. The shell behind stays disabled
            // until CloseDialog runs.
            Text("DialogTitle", title); Text("DialogText", text);
            TextBox box = Get<TextBox>("DialogInput"); box.Text = input ?? "";
            Display("DialogInput", input != null);
            Display("DialogCancel", action != null);
            Get<Button>("DialogOk").Content = ok;
            dialogAction = action;
            Display("Dialog", true);
            Get<Grid>("Shell").IsEnabled = false;
            // Focus goes to the text box with its text selected, otherwise to OK for messages and
            // to Cancel for questions, so the confirming button never starts out focused.
            if (input != null) { box.Focus(); box.SelectAll(); }
            else (action == null ? Get<Button>("DialogOk") : Get<Button>("DialogCancel")).Focus();
        }

        /// <summary>
        /// The technical detail goes only to the log, while the dialog shows the plain message.
        /// </summary>
        void Problem(string message, Exception ex) { Log.Write(message + " " + ex.Message); Ask("Something went wrong", message, null, "OK", null); }

        void CloseDialog() { dialogAction = null; Display("Dialog", false); Get<Grid>("Shell").IsEnabled = true; }

        /// <summary>
        /// The action is taken and the dialog closed before the action runs, so an action that
        /// opens a new dialog, such as Problem after a failed rename, isn't closed by this call.
        /// </summary>
        void AcceptDialog() { Action action = dialogAction; CloseDialog(); if (action != null) action(); }

        // ---- looks ----------------------------------------------------------------------

        void ApplyLook() {
            // settings.Look must be 0 to 2. Each colour string is parsed, frozen and stored in the
            // window's resources, replacing the old brush, so everything bound by resource name
            // changes colour at once.
            string[] colours = Looks[settings.Look];
            for (int i = 0; i < ColourNames.Length; i++) {
                SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colours[i]));
                brush.Freeze();
                Window.Resources[ColourNames[i]] = brush;
            }
            // Look 2 also changes the logo and window icon, shows the greeting and allows the
            // snow.
            bool gold = settings.Look == 2;
            ImageSource logo = Art.Logo(gold);
            Get<Image>("Logo").Source = Get<Image>("WelcomeLogo").Source = logo;
            Window.Icon = logo;
            Display("Greeting", gold);
            ColourTitleBar();
            SetMotion();
        }

        // The title bar is coloured directly so it matches the chosen look.
        void ColourTitleBar() {
            // The window has no handle before it is first shown, so this returns early; the
            // SourceInitialized handler calls it again once the handle exists.
            IntPtr window = new WindowInteropHelper(Window).Handle;
            if (window == IntPtr.Zero) return;
            // The title bar is dark for looks 0 and 2 and light for look 1.
            int dark = settings.Look == 1 ? 0 : 1;
            DwmSetWindowAttribute(window, 20, ref dark, sizeof(int));   // DWMWA_USE_IMMERSIVE_DARK_MODE
            // The caption uses the look's second colour, "Side"; for example "#151821" gives R
            // 0x15, G 0x18 and B 0x21, packed as 0x211815.
            Color raw = (Color)ColorConverter.ConvertFromString(Looks[settings.Look][1]);
            int caption = raw.R | raw.G << 8 | raw.B << 16;             // COLORREF is 0x00BBGGRR
            DwmSetWindowAttribute(window, 35, ref caption, sizeof(int));// DWMWA_CAPTION_COLOR
        }

        // The background animations are only worth the CPU while someone can see and is
        // actually in LiteClip.
        void SetMotion() {
            // Visible means shown and not minimized; active also needs focus, except in testing.
            bool visible = Window.IsVisible && Window.WindowState != WindowState.Minimized;
            bool active = visible && (Window.IsActive || testing);
            // The glow runs at a low frame rate and stops while nobody is looking.
            if (active != pulsing) {
                // Acts only when the state flips, so repeated calls don't restart the glow.
                pulsing = active;
                DoubleAnimation fade = null;
                if (active) {
                    fade = new DoubleAnimation(0.10, 0.45, TimeSpan.FromSeconds(1.2)) {
                        AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    };
                    Timeline.SetDesiredFrameRate(fade, 20);
                }
                // Passing null removes the animation from the halo, which stops the pulsing.
                Get<Ellipse>("Halo").BeginAnimation(UIElement.OpacityProperty, fade);
            }
            bool gold = settings.Look == 2;
            // The snow stays drawn whenever the gold look is visible, but it only moves while the
            // window is active.
            Get<Canvas>("Snow").Visibility = visible && gold ? Visibility.Visible : Visibility.Collapsed;
            if (active && gold) snowfall.Start(); else snowfall.Stop();
        }

        /// <summary>
        /// Runs every 45 ms. The flakes are made on the first tick after the canvas has a width: 40
        /// of them, with a random size of 2 to 5.5, an opacity of 0.2 to 0.6, and a fall speed of
        /// 0.4 to 1.5 units per tick kept in Tag.
        /// </summary>
        void MoveSnow() {
            Canvas canvas = Get<Canvas>("Snow");
            double width = canvas.ActualWidth, height = canvas.ActualHeight;
            // Before layout the canvas has no width, so nothing is created or moved yet.
            if (width < 1) return;
            if (canvas.Children.Count == 0)
                for (int i = 0; i < 40; i++) {
                    double size = 2 + random.NextDouble() * 3.5;
                    Ellipse flake = new Ellipse { Width = size, Height = size,
                        Fill = Brushes.White, Opacity = 0.2 + random.NextDouble() * 0.4,
                        Tag = 0.4 + random.NextDouble() * 1.1 };
                    Canvas.SetLeft(flake, random.NextDouble() * width);
                    Canvas.SetTop(flake, random.NextDouble() * height);
                    canvas.Children.Add(flake);
                }
            foreach (Ellipse flake in canvas.Children) {
                // A flake with speed 1.0 falls about 22 units a second at 45 ms ticks.
                double top = Canvas.GetTop(flake) + (double)flake.Tag;
                // A flake that passes the bottom restarts just above the top at a new random
                // horizontal position.
                if (top > height) { top = -5; Canvas.SetLeft(flake, random.NextDouble() * width); }
                Canvas.SetTop(flake, top);
            }
        }

        // ---- tray -----------------------------------------------------------------------

        void CreateTray() {
            // The icon image and its visibility aren't set here; the first UpdateStatus call sets
            // them. A left click opens the window, and the menu shows on a right click.
            tray = new System.Windows.Forms.NotifyIcon();
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open LiteClip", null, delegate { Show(); });
            menu.Items.Add("Save clip", null, delegate { SaveClip(); });
            // Kept in a field so UpdateStatus can switch its text between Pause and Resume.
            trayPause = new System.Windows.Forms.ToolStripMenuItem("Pause recording", null, delegate { PauseOrResume(); });
            menu.Items.Add(trayPause);
            menu.Items.Add("Open clips folder", null, delegate { OpenClipFolder(); });
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Quit LiteClip", null, delegate { Quit(); });
            tray.ContextMenuStrip = menu;
            tray.MouseClick += delegate(object sender, System.Windows.Forms.MouseEventArgs e) {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) Show();
            };
        }

        /// <summary>
        /// Restores the window from minimized and brings it to the front, then refreshes the
        /// targets and clips, which may have changed while it was hidden.
        /// </summary>
        public void Show() {
            Window.Show();
            if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
            Window.Activate();
            ListTargets();
            RefreshClips();
        }

        /// <summary>
        /// Closing the window normally hides it to the tray and recording continues; only when
        /// quitting is set does the close go through.
        /// </summary>
        void OnClosing(object sender, CancelEventArgs e) {
            if (quitting) return;
            e.Cancel = true;
            if (!settings.Welcomed) {
                // Nothing has been set up yet, so the close button should really close
                Window.Dispatcher.BeginInvoke((Action)Quit);
                return;
            }
            Window.Hide();
            // The balloon shows only once per run, the first time the window is hidden.
            if (!trayHintShown && tray != null) {
                trayHintShown = true;
                tray.ShowBalloonTip(4000, "LiteClip is still running", "It's down by the clock. Right-click it to quit.", System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        public void Quit() {
            // Repeat calls do nothing once quitting is set.
            if (quitting) return;
            Stop();
            if (System.Windows.Application.Current != null) System.Windows.Application.Current.Shutdown();
        }

        // Stops everything except the window.
        public void Stop() {
            // Set first so OnClosing lets the window close during shutdown.
            quitting = true;
            clock.Stop();
            snowfall.Stop();
            hotkey.Dispose();
            // The tray icon is hidden and then disposed, and the field is set to null so later
            // UpdateStatus calls skip it.
            if (tray != null) {
                tray.Visible = false;
                tray.Dispose();
                tray = null;
            }
            // StopRecorder may wait up to 5 seconds for a save in progress.
            StopRecorder();
            thumbnails.Dispose();
        }
    }
}
