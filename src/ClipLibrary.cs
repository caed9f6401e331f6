/*
 * The saved clips: the .mp4 files in the clip folder, newest first, and renaming one of them. The
 * folder itself is the library, so clips copied in or deleted outside LiteClip simply show up or
 * disappear on the next listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LiteClip {
    /// <summary>One saved clip, as it was on disk when listed.</summary>
    sealed class Clip {
        public string File;                 // full path
        public string Title;                // file name without .mp4
        public string Details;              // when it was saved and how big it is
        public long Bytes;
    }

    static class ClipLibrary {
        /// <summary>Characters Windows forbids in file names, besides the control characters.</summary>
        const string Forbidden = "<>:\"/\\|?*";

        /// <summary>The .mp4 files in the folder, newest first; none when the folder doesn't exist yet.</summary>
        public static List<Clip> List(string folder) {
            List<Clip> clips = new List<Clip>();
            if (!Directory.Exists(folder)) return clips;
            FileInfo[] files = new DirectoryInfo(folder).GetFiles("*.mp4");
            Array.Sort(files, delegate (FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            foreach (FileInfo file in files)
                clips.Add(new Clip {
                    File = file.FullName,
                    Title = Path.GetFileNameWithoutExtension(file.Name),
                    Bytes = file.Length,
                    // Whole megabytes, at least 1, as the clip count on the page shows them.
                    Details = file.LastWriteTime.ToString("MMM d, h:mm tt") + "  •  " + Math.Max(1, file.Length / 1048576) + " MB",
                });
            return clips;
        }

        /// <summary>Gives the clip a new name in the same folder; an empty or taken name is refused.</summary>
        public static void Rename(string file, string newName) {
            string name = FitForFileName(newName);
            if (name.Length == 0) throw new ArgumentException("The new name has no letters a file name can use.");
            // File.Move refuses a name that is already taken.
            File.Move(file, Path.Combine(Path.GetDirectoryName(file), name + ".mp4"));
        }

        /// <summary>The text without the characters Windows forbids in file names, trimmed.</summary>
        internal static string FitForFileName(string text) {
            StringBuilder kept = new StringBuilder();
            foreach (char c in text) if (c >= ' ' && Forbidden.IndexOf(c) < 0) kept.Append(c);
            return kept.ToString().Trim();
        }
    }
}
