/*
 * Appends time-stamped lines to liteclip.log beside the program, where Ui.OpenLog looks for it. It
 * is called from any thread, including crash and error handlers, so writes are serialised by one
 * lock and a failure to write is swallowed.
 */
using System;
using System.IO;

namespace LiteClip {
    /// <summary>The program's own log file.</summary>
    static class Log {
        static readonly object gate = new object();

        public static void Write(string line) {
            try {
                lock (gate)
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "liteclip.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            } catch (Exception) { }     // a log that can't be written must never take the program down
        }
    }
}
