/*
 * Makes sure there is an ffmpeg.exe to record with before anything else starts. When none is
 * found beside the program, in the per-user copy or on PATH, the person is told why it is needed
 * and picks one, which is copied into their local application data so it is found from then on.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace LiteClip {
    static class Engine {
        /// <summary>The per-user copy of ffmpeg.exe.</summary>
        public static readonly string UserCopy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiteClip", "ffmpeg.exe");

        /// <summary>True when there is an ffmpeg.exe to use; false when the person cancels.</summary>
        public static bool Ensure() {
            if (Recorder.FindFfmpeg() != null) return true;
            if (MessageBox.Show("LiteClip records with FFmpeg, a free open-source video tool, and couldn't find ffmpeg.exe.\n\nClick OK to pick your ffmpeg.exe. LiteClip keeps its own copy of it.",
                    "LiteClip needs FFmpeg", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return false;
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Pick ffmpeg.exe", Filter = "FFmpeg|ffmpeg.exe" }) {
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(UserCopy));
                    File.Copy(dialog.FileName, UserCopy, true);
                    return true;
                } catch (Exception e) {
                    Log.Write("Could not copy ffmpeg: " + e.Message);
                    MessageBox.Show("LiteClip couldn't copy that file. " + e.Message, "LiteClip needs FFmpeg");
                    return false;
                }
            }
        }
    }
}
