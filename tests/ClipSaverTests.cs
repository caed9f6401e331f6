/*
 * ClipSaver: a clip saved from a Recorder's ring through ffmpeg, nothing saved from an empty ring,
 * and program names made fit for file names.
 */
using System;
using System.IO;
using Xunit;

namespace LiteClip.Tests {
    /// <summary>
    /// Each test saves into a GUID-named folder under the temp directory that the saver itself has
    /// to create, and Dispose deletes it only if it exists, since the empty-ring test may never
    /// create it. The recorder is new for every test, and Dispose releases it.
    /// </summary>
    public class ClipSaverTests : IDisposable {
        readonly string folder = Path.Combine(Path.GetTempPath(), "liteclip-clips-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Thirty frames a second, to match the test streams made by Streams.Make.
        /// </summary>
        readonly Recorder recorder = new Recorder(new Settings { ClipSeconds = 30, Fps = 30 });

        public void Dispose() {
            recorder.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void SavesTheLastSecondsAsAnMp4() {
            // Six seconds of test picture go into the recorder's video ring packet by packet, so
            // asking for 3 seconds has enough to draw on.
            Streams.Feed(recorder.Video, Streams.Make(6));
            double length;
            ClipSaver.Save(recorder, 3, folder, "game", out length);
            string[] files = Directory.GetFiles(folder);
            Assert.Single(files);
            // The file name begins with the given program name followed by a space.
            Assert.StartsWith("game 20", Path.GetFileName(files[0]));
            Assert.EndsWith(".mp4", files[0]);
            // The saved length may be more than the 3 seconds asked for but never less, and
            // ffprobe must agree with it to within 0.1 s.
            Assert.True(length >= 3);
            Assert.InRange(Streams.Probe(files[0]), length - 0.1, length + 0.1);
        }

        [Fact]
        public void AnEmptyRingThrowsAndWritesNothing() {
            double length;
            Assert.ThrowsAny<Exception>(() => ClipSaver.Save(recorder, 3, folder, "game", out length));
            // This passes when the folder was never made or is empty.
            Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);
        }

        [Fact]
        public void CleanNameFitsAFileName() {
            Assert.Equal("eldenring", ClipSaver.CleanName("eldenring.exe"));
            // ".EXE" is dropped whatever its case, and ":" and "?" are removed while the space is
            // kept.
            Assert.Equal("My Game", ClipSaver.CleanName("My: Game?.EXE"));
            // When nothing is left after cleaning, the name falls back to "Clip".
            Assert.Equal("Clip", ClipSaver.CleanName("<>.exe"));
        }
    }
}
