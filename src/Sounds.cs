/*
 * The save chime. Tones are made in code as a 16-bit mono WAV in memory and played by
 * SoundPlayer on a thread of its own, so the caller never waits: two short rising tones normally,
 * and the opening notes of a sleigh-bell tune for the festive look.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;

namespace LiteClip {
    static class Sounds {
        const int Rate = 44100;

        public static void Play(bool festive) {
            // Each pair is a frequency in Hz and a length in seconds.
            double[] notes = festive
                ? new[] { 659.3, 0.12, 659.3, 0.12, 659.3, 0.24, 659.3, 0.12, 659.3, 0.12, 659.3, 0.24, 659.3, 0.12, 784.0, 0.12, 523.3, 0.18, 587.3, 0.06, 659.3, 0.3 }
                : new[] { 880.0, 0.09, 1318.5, 0.14 };
            SoundPlayer player = new SoundPlayer(Wave(notes));
            // Played to the end on a thread of its own, which keeps the tones in memory while they
            // play and never holds up the caller.
            new Thread(delegate () {
                try { player.PlaySync(); }
                catch (Exception e) { Log.Write("Chime failed: " + e.Message); }
                finally { player.Dispose(); }
            }) { IsBackground = true }.Start();
        }

        static MemoryStream Wave(double[] notes) {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            int samples = 0;
            for (int i = 1; i < notes.Length; i += 2) samples += (int)(notes[i] * Rate);
            w.Write(0x46464952); w.Write(36 + samples * 2); w.Write(0x45564157);   // "RIFF", size, "WAVE"
            w.Write(0x20746D66); w.Write(16); w.Write((short)1); w.Write((short)1);  // "fmt ", PCM, mono
            w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(0x61746164); w.Write(samples * 2);                                // "data"
            for (int i = 0; i < notes.Length; i += 2) {
                int count = (int)(notes[i + 1] * Rate);
                for (int n = 0; n < count; n++) {
                    // A quick rise and a fall to the note's end keep each tone from clicking.
                    double envelope = Math.Min(1, n / 200.0) * (1 - (double)n / count);
                    w.Write((short)(Math.Sin(2 * Math.PI * notes[i] * n / Rate) * envelope * 9000));
                }
            }
            stream.Position = 0;
            return stream;
        }
    }
}
