/*
 * Settings: the defaults without a file, every field kept through Save and Load, and a bad line
 * that doesn't lose the others.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LiteClip.Tests {
    /// <summary>
    /// Every test points the static Settings.File at a settings.txt inside its own GUID-named temp
    /// folder; the constructor doesn't create that folder, so a test that never saves has no file
    /// at all. Dispose deletes the folder only if something created it.
    /// </summary>
    public class SettingsTests : IDisposable {
        readonly string folder = Path.Combine(Path.GetTempPath(), "liteclip-settings-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Settings.File is static, so this path holds for every Load and Save until it is set
        /// again.
        /// </summary>
        public SettingsTests() { Settings.File = Path.Combine(folder, "settings.txt"); }
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void NoFileGivesTheDefaults() {
            // The folder doesn't exist yet, so Load finds no file.
            Settings s = Settings.Load();
            Assert.Equal(30, s.ClipSeconds);
            Assert.Equal(60, s.Fps);
            Assert.Equal(Keys.F8, s.Hotkey);
            Assert.False(s.Welcomed);
            Assert.True(s.GameAudio && s.SaveSound && !s.Microphone);
            Assert.Equal("", s.Game);
            Assert.Equal("LiteClip", Path.GetFileName(s.ClipFolder));
            Assert.Equal(8000, s.VideoKbps);
        }

        [Fact]
        public void EveryFieldSurvivesSaveAndLoad() {
            // Every value differs from the defaults, and GameTitle holds " = ", so a value
            // containing the name=value separator has to come back whole.
            Settings s = new Settings {
                ClipFolder = Path.Combine(folder, "my clips"), SaveSound = false, Hotkey = Keys.Control | Keys.Shift | Keys.F9,
                Welcomed = true, ClipSeconds = 120, Fps = 30, Quality = 2, Look = 2, GameAudio = false, Microphone = true,
                Game = "game.exe", GameTitle = "A Game = fun", MonitorIndex = 1,
            };
            s.Save();
            Settings loaded = Settings.Load();
            // Reflection covers every public field, so a field added to Settings is checked
            // without changing this test.
            foreach (var field in typeof(Settings).GetFields())
                Assert.Equal(field.GetValue(s), field.GetValue(loaded));
            // VideoKbps is never set here; it comes from the loaded Quality and Fps.
            Assert.Equal(7000, loaded.VideoKbps);          // 14000 at 60 fps, halved at 30
        }

        [Fact]
        public void ABadLineIsSkipped() {
            Directory.CreateDirectory(folder);
            // A value that won't parse, a line with no "=" and an unknown key name each leave
            // their setting at its default, while the good lines around them still load.
            File.WriteAllLines(Settings.File, new[] { "ClipSeconds=lots", "Fps=120", "no equals sign", "Hotkey=NotAKey", "Welcomed=True" });
            Settings s = Settings.Load();
            Assert.Equal(30, s.ClipSeconds);
            Assert.Equal(Keys.F8, s.Hotkey);
            Assert.Equal(120, s.Fps);
            Assert.True(s.Welcomed);
        }
    }
}
