/*
 * Everything the person chooses, with its defaults, kept as one "Name=Value" line per field in a
 * plain text file in the user's application data folder. Load and Save walk the public fields, so
 * a new field is stored without more code. A missing or unreadable file gives the defaults, and a
 * line that can't be read is skipped, so one bad value never loses the others.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace LiteClip {
    sealed class Settings {
        /// <summary>Where the settings live; a test may point it elsewhere.</summary>
        internal static string File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LiteClip", "settings.txt");

        public string ClipFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "LiteClip");
        public bool SaveSound = true;
        public Keys Hotkey = Keys.F8;
        public bool Welcomed = false;
        public int ClipSeconds = 30;
        public int Fps = 60;
        public int Quality = 1;             // 0 to 2
        public int Look = 0;                // 0 to 2; 2 is the festive look
        public bool GameAudio = true;
        public bool Microphone = false;
        /// <summary>The game's program file name, such as "game.exe"; empty means a screen is recorded.</summary>
        public string Game = "";
        public string GameTitle = "";
        public int MonitorIndex = 0;

        static readonly int[] Rates = { 4000, 8000, 14000 };

        /// <summary>Video bit rate in kbit/s for the quality, given at 60 fps and scaled to the frame rate.</summary>
        public int VideoKbps { get { return Rates[Quality] * Fps / 60; } }

        public static Settings Load() {
            Settings settings = new Settings();
            string[] lines;
            try { lines = System.IO.File.ReadAllLines(File, Encoding.UTF8); }
            catch (Exception) { return settings; }          // no file yet, or one that can't be read
            foreach (string line in lines) {
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                FieldInfo field = typeof(Settings).GetField(line.Substring(0, equals), BindingFlags.Public | BindingFlags.Instance);
                if (field == null) continue;
                string text = line.Substring(equals + 1);
                try {
                    object value = field.FieldType == typeof(string) ? text
                        : field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text)
                        : Convert.ChangeType(text, field.FieldType, System.Globalization.CultureInfo.InvariantCulture);
                    field.SetValue(settings, value);
                } catch (Exception) { Log.Write("Skipped a setting that couldn't be read: " + line); }
            }
            return settings;
        }

        public void Save() {
            StringBuilder text = new StringBuilder();
            foreach (FieldInfo field in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                text.Append(field.Name).Append('=').Append(Convert.ToString(field.GetValue(this), System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, text.ToString(), Encoding.UTF8);
            } catch (Exception e) { Log.Write("Settings not saved: " + e.Message); }
        }

        /// <summary>An independent copy; every field is a value or an immutable string.</summary>
        public Settings Clone() { return (Settings)MemberwiseClone(); }
    }
}
