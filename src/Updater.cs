/*
 * Finds, fetches and starts a newer LiteClip. The update feed is a plain text file: the version on
 * the first line, the download's address on the second, its SHA-256 on the third and the notes
 * after. A download is only handed on once its SHA-256 matches the feed's, so a broken or altered
 * file is never started. The feed's address comes from the UpdateFeed setting in LiteClip.exe.config.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

namespace LiteClip {
    /// <summary>A newer version as the feed describes it.</summary>
    sealed class UpdateInfo {
        public string Version;
        public string Notes;
        public string Address;              // where the installer is downloaded from
        public string Sha256;               // hex
    }

    static class Updater {
        /// <summary>The feed's address; a test may point it elsewhere.</summary>
        internal static string Feed = ConfigurationManager.AppSettings["UpdateFeed"];

        public static string InstalledVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }

        /// <summary>Compares dotted version numbers; text that isn't a version is never newer.</summary>
        public static bool IsNewer(string candidate, string current) {
            Version a, b;
            return Version.TryParse(candidate, out a) && Version.TryParse(current, out b) && a > b;
        }

        /// <summary>The newer version the feed offers; null when there is none, or on any failure.</summary>
        public static UpdateInfo Check() {
            try {
                string[] lines;
                using (WebClient web = new WebClient()) lines = web.DownloadString(Feed).Replace("\r", "").Split('\n');
                UpdateInfo info = new UpdateInfo {
                    Version = lines[0].Trim(), Address = lines[1].Trim(), Sha256 = lines[2].Trim(),
                    Notes = string.Join(" ", lines, 3, lines.Length - 3).Trim(),
                };
                return IsNewer(info.Version, InstalledVersion) ? info : null;
            } catch (Exception e) {
                Log.Write("Update check failed: " + e.Message);
                return null;
            }
        }

        /// <summary>Downloads the installer into the temp folder and returns its path once its SHA-256 matches.</summary>
        public static string DownloadVerified(UpdateInfo info) {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.Address).LocalPath));
            using (WebClient web = new WebClient()) web.DownloadFile(info.Address, path);
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(path))
                hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)) {
                File.Delete(path);
                throw new InvalidDataException("The download was damaged or changed on the way, so it wasn't installed.");
            }
            return path;
        }

        /// <summary>Starts the downloaded installer; the caller quits right after.</summary>
        public static void Apply(string path) { Process.Start(path); }
    }
}
