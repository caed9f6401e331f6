/*
 * Turns a Keys value into a readable label and tells whether a key would clash with normal play or
 * typing. Modifier flags are printed first, always in Ctrl, Alt, Shift order, and then only the
 * key-code part is named; for example Control | Shift | F9 gives "Ctrl + Shift + F9".
 */
using System.Windows.Forms;

namespace LiteClip {
    /// <summary>Readable names for hotkeys, and check for the keys apps use to type.</summary>
    static class KeyNames {
        public static string Of(Keys keys) {
            string text = "";
            if ((keys & Keys.Control) != 0) text += "Ctrl + ";
            if ((keys & Keys.Alt) != 0) text += "Alt + ";
            if ((keys & Keys.Shift) != 0) text += "Shift + ";
            Keys key = keys & Keys.KeyCode;
            // Digits would otherwise print by enum name as "D5", so the offset from D0 is added to
            // '0'; D5 gives "5".
            if (key >= Keys.D0 && key <= Keys.D9) return text + (char)('0' + (key - Keys.D0));
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return text + "Numpad " + (char)('0' + (key - Keys.NumPad0));
            switch (key) {
                case Keys.Next: return text + "Page Down";
                case Keys.Prior: return text + "Page Up";
                case Keys.Snapshot: return text + "Print Screen";
                case Keys.Scroll: return text + "Scroll Lock";
                case Keys.Oemtilde: return text + "`";
                default: return text + key;
            }
        }

        /// <summary>True if the key is one games and apps use for playing or typing.</summary>
        public static bool UsedForPlaying(Keys keys) {
            // Any Ctrl or Alt combination counts as free even on a letter, but Shift alone does
            // not, so Shift + A is still a playing key.
            if ((keys & (Keys.Control | Keys.Alt)) != 0) return false;
            Keys key = keys & Keys.KeyCode;
            return (key >= Keys.A && key <= Keys.Z)
                || (key >= Keys.D0 && key <= Keys.D9)
                || key == Keys.Space || key == Keys.Return || key == Keys.Tab || key == Keys.Back
                || (key >= Keys.Left && key <= Keys.Down);
        }
    }
}
