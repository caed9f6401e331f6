/*
 * ClipLibrary: listing the clip folder and renaming a clip.
 */
using System;
using System.IO;
using Xunit;

namespace LiteClip.Tests {
    /// <summary>
    /// Each test gets its own folder under the temp directory, named with a fresh GUID so runs
    /// never share files; the constructor creates it and Dispose, which xUnit calls after every
    /// test, deletes it with everything in it.
    /// </summary>
    public class ClipLibraryTests : IDisposable {
        readonly string folder = Path.Combine(Path.GetTempPath(), "liteclip-library-" + Guid.NewGuid().ToString("N"));

        public ClipLibraryTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Writes a file of the given number of zero bytes and backdates its last-write time, so
        /// the order by time is set without waiting between files.
        /// </summary>
        string Make(string name, int bytes, int minutesAgo) {
            string file = Path.Combine(folder, name);
            File.WriteAllBytes(file, new byte[bytes]);
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-minutesAgo));
            return file;
        }

        [Fact]
        public void ListsOnlyMp4sNewestFirst() {
            Make("old.mp4", 10, 30);
            Make("new.mp4", 20, 1);
            Make("notes.txt", 5, 0);
            // The text file is left out, and the clip written one minute ago comes before the one
            // from thirty minutes ago.
            var clips = ClipLibrary.List(folder);
            Assert.Equal(2, clips.Count);
            Assert.Equal("new", clips[0].Title);
            Assert.Equal(20, clips[0].Bytes);
            Assert.Equal(Path.Combine(folder, "old.mp4"), clips[1].File);
            // A folder that doesn't exist gives an empty list rather than an exception.
            Assert.Empty(ClipLibrary.List(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void RenameDropsForbiddenCharactersAndRefusesEmptyOrTakenNames() {
            string clip = Make("clip.mp4", 10, 0);
            Make("taken.mp4", 10, 0);
            // Only spaces and characters Windows forbids in file names are given, so nothing
            // usable is left; the next line refuses a name another clip already has.
            Assert.ThrowsAny<Exception>(() => ClipLibrary.Rename(clip, " ?*: "));
            Assert.ThrowsAny<Exception>(() => ClipLibrary.Rename(clip, "taken"));
            // Both refused renames must leave the original file where it was.
            Assert.True(File.Exists(clip));
            ClipLibrary.Rename(clip, "My best moment?");
            // The "?" is dropped and ".mp4" is added to the new name.
            Assert.True(File.Exists(Path.Combine(folder, "My best moment.mp4")));
            Assert.False(File.Exists(clip));
        }
    }
}
