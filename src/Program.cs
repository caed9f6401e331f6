/*
 * Starts the app as a single instance. A named mutex decides whether this process is first, and a
 * later launch only signals a named event, which makes the first instance show its window. The
 * first instance checks the engine, loads settings, builds the UI and runs a WPF dispatcher loop
 * that ends only when something calls Shutdown.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace LiteClip {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            System.Windows.Forms.Application.EnableVisualStyles();
            // Forces software rendering for every WPF window in the process.
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { Log.Write("Crash: " + e.ExceptionObject); };

            if (args.Length == 2 && args[0] == "--uitest") return Tests.Run(args[1]);

            bool first;
            using (var mutex = new Mutex(true, @"LiteClip2.SingleInstance", out first))
            using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"LiteClip2.Show")) {
                // The ownership flag from the mutex marks a duplicate launch, which wakes the
                // running instance and exits with 0.
                if (!first) { show.Set(); return 0; }
                if (!Engine.Ensure()) return 0;
                // OnExplicitShutdown means closing or hiding the window never ends the process by
                // itself.
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.DispatcherUnhandledException += delegate (object s, DispatcherUnhandledExceptionEventArgs e) {
                    Log.Write("Error: " + e.Exception);
                    e.Handled = true;        // one bad event shouldn't end the app
                };
                Settings settings = Settings.Load();
                var ui = new Ui(settings, false);
                app.SessionEnding += delegate { ui.Stop(); };
                // Second launch asks us to show the window.
                var wait = ThreadPool.RegisterWaitForSingleObject(show,
                    delegate { app.Dispatcher.BeginInvoke((Action)ui.Show); }, null, -1, false);
                // The window starts hidden only when --minimized was passed and the welcome was
                // already seen.
                if (Array.IndexOf(args, "--minimized") < 0 || !settings.Welcomed) ui.Show();
                app.Run();
                // Unregistered after the dispatcher loop returns, so the show callback no longer
                // queues work on a finished dispatcher.
                wait.Unregister(null);
            }
            return 0;
        }
    }
}
