/*
 * KeyNames: readable labels in Ctrl, Alt, Shift order, and the keys refused for playing.
 */
using System.Windows.Forms;
using Xunit;

namespace LiteClip.Tests {
    /// <summary>
    /// Checks how KeyNames labels a key combination and which keys it refuses as hotkeys because
    /// they're used for playing.
    /// </summary>
    public class KeyNamesTests {
        [Fact]
        public void ModifiersComeFirstAndKeysGetPlainNames() {
            // The flags are given out of order, yet the label always reads Ctrl, Alt, Shift.
            Assert.Equal("Ctrl + Alt + Shift + F9", KeyNames.Of(Keys.Shift | Keys.F9 | Keys.Alt | Keys.Control));
            Assert.Equal("Ctrl + 5", KeyNames.Of(Keys.Control | Keys.D5));
            Assert.Equal("Numpad 7", KeyNames.Of(Keys.NumPad7));
            Assert.Equal("Page Down", KeyNames.Of(Keys.PageDown));
        }

        [Fact]
        public void PlayingKeysAreRefusedAndCombinationsPass() {
            // The second argument names the failing key in the test output.
            foreach (Keys key in new[] { Keys.W, Keys.D1, Keys.Space, Keys.Left, Keys.Down, Keys.Shift | Keys.A })
                Assert.True(KeyNames.UsedForPlaying(key), key.ToString());
            // Ctrl or Alt makes a letter or digit acceptable, and function keys pass even with
            // Shift.
            foreach (Keys key in new[] { Keys.Control | Keys.A, Keys.Alt | Keys.D1, Keys.F8, Keys.Shift | Keys.F8 })
                Assert.False(KeyNames.UsedForPlaying(key), key.ToString());
        }
    }
}
