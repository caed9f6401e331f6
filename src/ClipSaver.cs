/*
 * Turns what is in memory into an MP4 file. The last seconds are taken from the recorder's video
 * ring and piped into ffmpeg as they are, without re-encoding, and the game sound and microphone
 * of the same span are written to temporary WAV files that start at the first picture, so ffmpeg
 * only has to mix them and encode them as AAC beside the pictures. Anything that stops a save
 * ends in an exception whose message the person can read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LiteClip {
    static class ClipSaver {
        /// <summary>
        /// Saves the last <paramref name="seconds"/> as "name date time.mp4" in the folder;
        /// <paramref name="length"/> gets the clip's length in seconds.
        /// </summary>
        public static void Save(Recorder active, int seconds, string folder, string name, out double length) {
            Snapshot snapshot = active.Video.Take(seconds);
            if (snapshot == null) throw new InvalidOperationException("Nothing has been recorded yet.");
            List<string> sounds = new List<string>();
            string path = null;
            bool saved = false;
            try {
                if (active.Ffmpeg == null) throw new FileNotFoundException("ffmpeg.exe is missing. Put it next to LiteClip.exe.");
                long end = snapshot.StartTime + (long)(snapshot.Seconds * 10000000);
                foreach (AudioCapture capture in new[] { active.GameAudio, active.Microphone }) {
                    if (capture == null) continue;
                    string wave = Path.GetTempFileName();
                    if (capture.Write(wave, snapshot.StartTime, end)) sounds.Add(wave); else File.Delete(wave);
                }

                Directory.CreateDirectory(folder);
                string stem = Path.Combine(folder, name + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                path = stem + ".mp4";
                for (int number = 2; File.Exists(path); number++) path = stem + " (" + number + ").mp4";

                StringBuilder arguments = new StringBuilder("-hide_banner -loglevel error -f mpegts -i pipe:0");
                foreach (string wave in sounds) arguments.Append(" -i \"" + wave + "\"");
                arguments.Append(" -map 0:v");
                // Both sounds become one track, each at its own level: most players play only the first.
                if (sounds.Count == 2) arguments.Append(" -filter_complex \"[1:a][2:a]amix=inputs=2:normalize=0[a]\" -map \"[a]\"");
                else for (int i = 1; i <= sounds.Count; i++) arguments.Append(" -map " + i + ":a");
                arguments.Append(" -c:v copy -c:a aac -b:a 160k -movflags +faststart \"" + path + "\"");
                Run(active.Ffmpeg, arguments.ToString(), snapshot);
                length = snapshot.Seconds;
                saved = true;
            } finally {
                active.Video.Release();
                foreach (string wave in sounds) try { File.Delete(wave); } catch (Exception) { }
                // A half-written clip is worse than none.
                if (!saved && path != null) try { File.Delete(path); } catch (Exception) { }
            }
        }

        static void Run(string ffmpeg, string arguments, Snapshot snapshot) {
            ProcessStartInfo info = new ProcessStartInfo(ffmpeg, arguments);
            info.UseShellExecute = false; info.CreateNoWindow = true;
            info.RedirectStandardInput = true; info.RedirectStandardError = true;
            string error = null;
            using (Process p = new Process()) {
                p.StartInfo = info;
                p.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e) { if (!string.IsNullOrEmpty(e.Data)) error = e.Data; };
                p.Start();
                Native.KillWithParent(p);
                p.BeginErrorReadLine();
                try {
                    Stream input = p.StandardInput.BaseStream;
                    for (int i = 0; i < snapshot.Buffers.Count; i++) input.Write(snapshot.Buffers[i], 0, snapshot.Lengths[i]);
                    input.Close();
                } catch (IOException) { }       // ffmpeg stopped reading; its own error is reported below
                // Without a timeout, WaitForExit also waits for the last error line to arrive.
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(error ?? "FFmpeg couldn't make the clip.");
            }
        }

        /// <summary>The program's name fit for a file name: "eldenring.exe" gives "eldenring".</summary>
        public static string CleanName(string exe) {
            string name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe;
            name = ClipLibrary.FitForFileName(name);
            return name.Length == 0 ? "Clip" : name;
        }

        /// <summary>For screen recording: the program in the foreground, or "Desktop" for none or the desktop shell.</summary>
        public static string CurrentGameName() {
            IntPtr window = GameWindows.GetForegroundWindow();
            string exe = window == IntPtr.Zero || window == GameWindows.GetShellWindow() ? null : GameWindows.ExeOf(window);
            return exe == null || exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase) ? "Desktop" : CleanName(exe);
        }
    }
}
