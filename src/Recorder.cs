/*
 * Runs ffmpeg in a retry loop on its own thread. It picks the first hardware H.264 encoder that
 * passes a test encode, builds a capture command for either a game window or a monitor, and feeds
 * ffmpeg's mpegts output packet by packet into a VideoRing. In game mode it waits for the target
 * window and restarts when that window closes, minimizes or resizes. For screen capture it backs
 * off after failures and alternates capture methods. A timer watchdog kills a stalled ffmpeg,
 * which ends the blocking read and returns control to the loop; Start is called once, and Dispose
 * stops everything.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LiteClip {
    enum RecorderState { Stopped, Starting, Recording, Waiting, Retrying, Failed }

    /// <summary>Runs ffmpeg, keeps its output in a ring buffer, and recovers the capture target after a restart.</summary>
    sealed class Recorder : IDisposable {
        readonly Settings settings;
        public readonly string Ffmpeg;
        readonly VideoRing ring;
        AudioCapture gameAudio, microphone;
        readonly Thread thread;
        Process process;
        volatile bool stop;
        /// <summary>
        /// Clock time of the last stdout read. The reader thread writes it, and the watchdog and
        /// heartbeat read it through Interlocked.
        /// </summary>
        long lastData;
        IntPtr window;
        Size windowSize;
        /// <summary>
        /// Consecutive watchdog ticks that saw a client size different from windowSize.
        /// </summary>
        int resizedChecks;
        public volatile bool GameMinimized;
        public volatile RecorderState State = RecorderState.Stopped;
        public volatile string LastError = "";
        public volatile string Encoder = "";

        public Recorder(Settings source) {
            settings = source.Clone();              // the UI can edit its copy while this runs
            ring = new VideoRing(settings.ClipSeconds, settings.Fps);
            Ffmpeg = FindFfmpeg();
            thread = new Thread(Run) { IsBackground = true };
        }

        /// <summary>
        /// Capped because eviction can leave up to one GOP more than the window in the ring.
        /// </summary>
        public double BufferedSeconds { get { return Math.Min(ring.BufferedSeconds, settings.ClipSeconds); } }
        public VideoRing Video { get { return ring; } }
        bool GameOnly { get { return settings.Game.Length > 0; } }

        /// <summary>True once the first half second of pictures is buffered in this run.</summary>
        public bool CanSave { get { return State == RecorderState.Recording || (State == RecorderState.Waiting && ring.BufferedSeconds > 0.5); } }

        public AudioCapture GameAudio { get { return gameAudio; } }
        public AudioCapture Microphone { get { return microphone; } }

        /// <summary>ffmpeg's own process id, or 0 when it is not running.</summary>
        public int ProcessId { get { Process p = process; try { return p == null ? 0 : p.Id; } catch { return 0; } } }

        public static string FindFfmpeg() {
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
            if (File.Exists(beside)) return beside;
            if (File.Exists(Engine.UserCopy)) return Engine.UserCopy;
            // PATH entries are tried in order. Entries that make Path.Combine throw
            // ArgumentException are skipped.
            foreach (string part in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')) {
                try {
                    if (part.Length == 0) continue;
                    string candidate = Path.Combine(part.Trim(), "ffmpeg.exe");
                    if (File.Exists(candidate)) return candidate;
                } catch (ArgumentException) { }
            }
            return null;
        }

        public void Start() {
            // In game mode, audio buffers 35 s more than the clip length.
            int seconds = settings.ClipSeconds + (GameOnly ? 35 : 0);
            if (settings.GameAudio) gameAudio = new AudioCapture(true, seconds);
            if (settings.Microphone) microphone = new AudioCapture(false, seconds);
            thread.Start();
        }

        public void Dispose() {
            stop = true;
            Kill();
            // Kill comes first so the blocking stdout read returns and the thread can leave; the
            // join then waits at most 4 s.
            if (thread.IsAlive) thread.Join(4000);
            if (gameAudio != null) gameAudio.Dispose();
            if (microphone != null) microphone.Dispose();
            ring.Reset();
        }

        void Kill() {
            Process p = process;
            if (p == null) return;
            try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
        }

        bool EncoderWorks(string name) {
            try {
                var info = new ProcessStartInfo(Ffmpeg,
                    "-hide_banner -loglevel error -f lavfi -i color=size=640x360:rate=30 -frames:v 5 -pix_fmt yuv420p -c:v " + name + " -f null -");
                info.UseShellExecute = false; info.CreateNoWindow = true;
                using (Process p = Process.Start(info)) {
                    Native.KillWithParent(p);
                    // A test encode still running after 10 s counts as a failure.
                    if (!p.WaitForExit(10000)) { p.Kill(); return false; }
                    return p.ExitCode == 0;
                }
            } catch (Exception e) { Log.Write("Encoder test failed for " + name + ": " + e.Message); return false; }
        }

        Screen CapturedScreen() {
            Screen[] all = Screen.AllScreens;
            // A saved monitor index beyond the current screens falls back to the last screen.
            return all[Math.Min(settings.MonitorIndex, all.Length - 1)];
        }

        string Arguments(string encoder, bool backupCapture) {
            // gfxcapture is the main capture method; ddagrab is kept as a fallback.
            string capture;
            // A known game window is captured by handle. Otherwise the monitor is captured with
            // gfxcapture, or with ddagrab after repeated failures.
            if (window != IntPtr.Zero)
                // Cap the source rate, then set the output rate with the fps filter.
                capture = "gfxcapture=hwnd=" + window.ToInt64() + ":max_framerate=" + (settings.Fps * 4)
                    + ":resize_mode=scale_aspect:width=-2:height=-2,fps=" + settings.Fps;
            else if (backupCapture)
                capture = "ddagrab=output_idx=" + Math.Min(settings.MonitorIndex, Screen.AllScreens.Length - 1) + ":framerate=" + settings.Fps + ":draw_mouse=1";
            else
                capture = "gfxcapture=hmonitor=" + Native.MonitorHandle(CapturedScreen()) + ":max_framerate=" + (settings.Fps * 4)
                    + ":resize_mode=scale_aspect,fps=" + settings.Fps;

            string video;
            if (encoder == "h264_nvenc")
                video = "-c:v h264_nvenc -preset p4 -tune hq -rc vbr -cq 23 -bf 0 -delay 0 -forced-idr 1";
            else if (encoder == "h264_amf")
                video = "-c:v h264_amf -usage transcoding -quality speed -rc vbr_peak -bf 0";
            else if (encoder == "h264_qsv") {
                // QSV maps the captured frames into QSV surfaces, while libx264 needs them
                // downloaded to system memory and converted to yuv420p.
                capture += ",hwmap=derive_device=qsv,format=qsv";
                video = "-c:v h264_qsv -preset veryfast -bf 0 -forced_idr 1";
            } else {
                capture += ",hwdownload,format=bgra,format=yuv420p";
                video = "-c:v libx264 -preset ultrafast -tune zerolatency";
            }
            int kbps = settings.VideoKbps;

            // maxrate is 1.5× and bufsize 2× the target, so 6000k gives 9000k and 12000k. -g Fps
            // sets the keyframe spacing, which is the GOP length in the ring. PIDs 0x100 and
            // 0x1000 match the ring's VideoPid and PmtPid.
            return "-hide_banner -loglevel warning -nostats"
                 + " -filter_complex \"" + capture + "[v]\" -map \"[v]\" "
                 + video + " -b:v " + kbps + "k -maxrate " + (kbps * 3 / 2) + "k -bufsize " + (kbps * 2) + "k"
                 + " -g " + settings.Fps + " -bsf:v dump_extra"
                 + " -f mpegts -mpegts_start_pid 0x100 -mpegts_pmt_start_pid 0x1000 -flush_packets 1 pipe:1";
        }

        void Run() {
            // Without ffmpeg the thread ends in Failed and never retries.
            if (Ffmpeg == null) {
                LastError = "ffmpeg.exe is missing. Put it next to LiteClip.exe.";
                State = RecorderState.Failed; Log.Write(LastError); return;
            }
            string encoder = "libx264";
            // Hardware encoders are tried in this order, and libx264 is used if none exits with 0.
            foreach (string name in new[] { "h264_nvenc", "h264_amf", "h264_qsv" }) {
                if (stop) return;
                if (EncoderWorks(name)) { encoder = name; break; }
            }
            Encoder = encoder;
            Log.Write("Using encoder " + encoder);

            int failures = 0;
            bool backupCapture = false;
            // The watchdog runs Check every 2 s. The heartbeat dot is requested only during screen
            // capture, while Recording, when no output has arrived within its threshold. Both live
            // only as long as the loop.
            using (var watchdog = new System.Threading.Timer(delegate { Check(); }, null, 2000, 2000))
            using (var heartbeat = new Heartbeat(CapturedScreen().Bounds,
                delegate { return !GameOnly && process != null && State == RecorderState.Recording && Clock.Now() - Interlocked.Read(ref lastData) > 1500000; })) {
                // The heartbeat keeps a still screen sending frames.
                while (!stop) {
                    if (GameOnly) {
                        GameWindow target = GameWindows.Find(settings.Game, settings.GameTitle);
                        // The game is polled once a second. Audio is held only if the ring still
                        // has more than half a second from the previous run, since Reset has not
                        // run yet.
                        if (target == null || target.Minimized) {
                            GameMinimized = target != null;
                            State = RecorderState.Waiting;
                            HoldAudio(ring.BufferedSeconds > 0.5);
                            for (int waited = 0; waited < 1000 && !stop; waited += 100) Thread.Sleep(100);
                            continue;
                        }
                        // The size is remembered so Check and the test after each run can spot a
                        // resize.
                        window = target.Handle; windowSize = target.Size; resizedChecks = 0;
                        State = RecorderState.Starting;
                        HoldAudio(false);
                    }

                    // Each attempt starts with an empty ring, so a clip never spans two ffmpeg
                    // runs.
                    ring.Reset();
                    bool worked = false;
                    try { worked = Record(encoder, backupCapture); }
                    catch (Exception e) { LastError = e.Message; Log.Write("Recording error: " + e.Message); }
                    if (stop) break;

                    if (GameOnly) {
                        // A run ended by the window closing, minimizing, hiding or resizing is
                        // expected: failures reset and the loop retries at once without backoff.
                        if (!GameWindows.IsWindow(window) || GameWindows.IsIconic(window) || !Native.IsWindowVisible(window) || GameWindows.ClientSize(window) != windowSize) { failures = 0; continue; }
                    }
                    // A run that reached Recording clears the count, so only runs that never
                    // buffered half a second accumulate.
                    failures = worked ? 0 : failures + 1;
                    // For screen capture, every third consecutive failure flips the capture
                    // method: at 3 it switches to ddagrab, and at 6 it switches back.
                    if (!GameOnly && failures > 0 && failures % 3 == 0) { backupCapture = !backupCapture; Log.Write("Switching to " + (backupCapture ? "backup" : "main") + " capture method"); }
                    State = RecorderState.Retrying;
                    // The backoff is 500 ms × (failures + 1), capped at 5 s: 1 s after one
                    // failure, 5 s from nine on. It is checked every 100 ms so stop ends it
                    // quickly.
                    for (int waited = Math.Min(5000, 500 * (failures + 1)); waited > 0 && !stop; waited -= 100) Thread.Sleep(100);
                }
            }
        }

        void HoldAudio(bool hold) {
            if (gameAudio != null) gameAudio.Hold = hold;
            if (microphone != null) microphone.Hold = hold;
        }

        void Check() {
            Process p = process;
            if (p == null) return;
            long idle = Clock.Now() - Interlocked.Read(ref lastData);
            // Screen capture is only killed for idle output, using the shorter of the two
            // thresholds.
            if (!GameOnly) { if (idle > 80000000) Kill(); return; }
            // Game capture is also killed when the window is gone or hidden.
            if (!GameWindows.IsWindow(window) || !Native.IsWindowVisible(window) || idle > 300000000) { Kill(); return; }
            // A changed client size must persist for three ticks in a row before ffmpeg is
            // restarted; minimized windows reset the count.
            if (!GameWindows.IsIconic(window) && GameWindows.ClientSize(window) != windowSize) { if (++resizedChecks >= 3) Kill(); } else resizedChecks = 0;
        }

        bool Record(string encoder, bool backupCapture) {
            var info = new ProcessStartInfo(Ffmpeg, Arguments(encoder, backupCapture));
            info.UseShellExecute = false; info.CreateNoWindow = true;
            info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            bool working = false;
            int errorLines = 0;
            // Stamped at launch so the watchdog measures startup from now, not from the previous
            // run's last data.
            Interlocked.Exchange(ref lastData, Clock.Now());
            using (Process p = new Process()) {
            p.StartInfo = info;
            p.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e) {
                if (string.IsNullOrEmpty(e.Data)) return;
                LastError = e.Data;
                if (errorLines++ < 15) Log.Write("ffmpeg: " + e.Data);
            };
            p.Start();
            // Published for Kill, Check and ProcessId, which run on other threads.
            process = p;
            try {
            // Tie ffmpeg's lifetime to ours, and raise its priority where allowed.
            Native.KillWithParent(p);
            try { p.PriorityClass = ProcessPriorityClass.AboveNormal; } catch (Exception) { }
            p.BeginErrorReadLine();
            // Dispose may have set stop during startup; the finally block still kills ffmpeg.
            if (stop) return false;
            Stream stdout = p.StandardOutput.BaseStream;
            var buffer = new byte[Gop.BlockSize];
            int filled = 0;
            while (!stop) {
                // Each read appends after leftover bytes. A read of zero or less means ffmpeg
                // closed stdout.
                int read = stdout.Read(buffer, filled, buffer.Length - filled);
                if (read <= 0) break;
                long now = Clock.Now();
                Interlocked.Exchange(ref lastData, now);
                filled += read;

                int aligned = 0;
                // Packets are found by the 0x47 sync byte, and stray bytes are skipped one at a
                // time. With 400 bytes filled, packets at 0 and 188 are added and 24 bytes remain.
                while (filled - aligned >= 188) {
                    if (buffer[aligned] != 0x47) { aligned++; continue; }
                    ring.Add(buffer, aligned, now);
                    aligned += 188;
                }
                // The partial packet is moved to the front so the next read completes it.
                Buffer.BlockCopy(buffer, aligned, buffer, 0, filled - aligned);
                filled -= aligned;

                // Recording is set only after half a second is buffered, the same threshold
                // CanSave applies in Waiting.
                if (!working && ring.BufferedSeconds > 0.5) { working = true; State = RecorderState.Recording; LastError = ""; }
            }
            } finally {
            // Whatever ended the read, ffmpeg is killed, given up to 3 s to exit, and cleared.
            Kill();
            p.WaitForExit(3000);
            process = null;
            }
            }
            // Run takes this result as worked: true resets its failure count.
            return working;
        }
    }
}
