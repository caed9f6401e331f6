/*
 * Makes the pictures and lengths on the clip cards. Requests queue up for one background worker,
 * which has ffmpeg grab a small frame from about a second into the clip and reads the clip's
 * length from what ffmpeg reports about its input. Both are kept in the local application data
 * folder under a key made of the clip's path, size and time, so a refreshed list is shown without
 * running ffmpeg again. The picture is loaded frozen, and the card's callback runs on the window's
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LiteClip {
    /// <summary>A clip's picture and length; Seconds is 0 when the length is unknown.</summary>
    sealed class Preview {
        public ImageSource Picture;
        public double Seconds;
    }

    sealed class Thumbnails : IDisposable {
        static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiteClip", "thumbnails");

        readonly string ffmpeg;
        readonly Dispatcher dispatcher;
        readonly BlockingCollection<Tuple<Clip, Action<Preview>>> queue = new BlockingCollection<Tuple<Clip, Action<Preview>>>();

        public Thumbnails(string ffmpeg, Dispatcher dispatcher) {
            this.ffmpeg = ffmpeg;
            this.dispatcher = dispatcher;
            // Without ffmpeg no worker starts and requests are ignored, so cards keep their
            // placeholder.
            if (ffmpeg != null) new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        public void Request(Clip clip, Action<Preview> done) {
            if (ffmpeg != null && !queue.IsAddingCompleted) queue.Add(Tuple.Create(clip, done));
        }

        void Work() {
            foreach (Tuple<Clip, Action<Preview>> request in queue.GetConsumingEnumerable()) {
                try {
                    Preview preview = Make(request.Item1);
                    if (preview != null) dispatcher.BeginInvoke((Action)delegate { request.Item2(preview); });
                } catch (Exception e) { Log.Write("No thumbnail for " + request.Item1.File + ": " + e.Message); }
            }
        }

        Preview Make(Clip clip) {
            FileInfo file = new FileInfo(clip.File);
            if (!file.Exists) return null;
            string key;
            using (SHA256 sha = SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(file.FullName + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks))).Replace("-", "");
            string picture = Path.Combine(Cache, key + ".jpg"), length = Path.Combine(Cache, key + ".txt");

            if (!File.Exists(picture) || !File.Exists(length)) {
                Directory.CreateDirectory(Cache);
                ProcessStartInfo info = new ProcessStartInfo(ffmpeg,
                    "-hide_banner -y -ss 1 -i \"" + file.FullName + "\" -frames:v 1 -vf scale=320:-2 \"" + picture + "\"");
                info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardError = true;
                string report;
                using (Process p = Process.Start(info)) {
                    Native.KillWithParent(p);
                    report = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                }
                if (!File.Exists(picture)) return null;
                // ffmpeg describes its input as "Duration: 00:01:15.40, ..."; a clip it can't time
                // gets no length badge.
                Match duration = Regex.Match(report, @"Duration: (\d+):(\d\d):(\d\d(\.\d+)?)");
                double seconds = duration.Success ? int.Parse(duration.Groups[1].Value) * 3600 + int.Parse(duration.Groups[2].Value) * 60
                    + double.Parse(duration.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
                File.WriteAllText(length, seconds.ToString(CultureInfo.InvariantCulture));
            }

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;          // read now, so the file isn't kept open
            image.UriSource = new Uri(picture);
            image.EndInit();
            image.Freeze();
            return new Preview { Picture = image, Seconds = double.Parse(File.ReadAllText(length), CultureInfo.InvariantCulture) };
        }

        /// <summary>Ends the worker once the request it is on is done.</summary>
        public void Dispose() { queue.CompleteAdding(); }
    }
}
