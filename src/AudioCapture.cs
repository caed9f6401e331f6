/*
 * Keeps the last stretch of one sound source in memory: the sound playing on the default output
 * device (WASAPI loopback) or the default microphone. Each piece WASAPI delivers is stamped with
 * Clock.Now() on arrival, the same timebase as the video ring, so a saved clip can line the sound
 * up with its pictures. A device that can't be opened leaves this capture silent; recording goes
 * on without it.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiteClip {
    sealed class AudioCapture : IDisposable {
        sealed class Chunk {
            public long End;                // Clock time the piece arrived, taken as the time its last sample was heard
            public byte[] Data;
        }

        readonly WasapiCapture capture;     // null when the device couldn't be opened
        readonly long keep;                 // Clock units
        readonly object gate = new object();
        readonly Queue<Chunk> chunks = new Queue<Chunk>();

        /// <summary>
        /// While set, new sound is not kept, so nothing is pushed out of the window while the
        /// recorder waits and the video ring still holds pictures from before.
        /// </summary>
        public volatile bool Hold;

        public AudioCapture(bool loopback, int seconds) {
            keep = seconds * 10000000L;
            try {
                capture = loopback ? new WasapiLoopbackCapture() : new WasapiCapture();
                capture.DataAvailable += delegate (object sender, WaveInEventArgs e) { Keep(e.Buffer, e.BytesRecorded); };
                capture.StartRecording();
            } catch (Exception e) {
                Log.Write((loopback ? "Game sound" : "Microphone") + " can't be recorded: " + e.Message);
                if (capture != null) capture.Dispose();
                capture = null;
            }
        }

        void Keep(byte[] buffer, int count) {
            if (Hold || count == 0) return;
            long now = Clock.Now();
            byte[] data = new byte[count];
            Buffer.BlockCopy(buffer, 0, data, 0, count);
            lock (gate) {
                chunks.Enqueue(new Chunk { End = now, Data = data });
                while (now - chunks.Peek().End > keep) chunks.Dequeue();
            }
        }

        /// <summary>
        /// Writes the sound between two Clock times to a WAV file that starts exactly at
        /// <paramref name="from"/>; false, and no file, when there is no sound in that span.
        /// </summary>
        public bool Write(string path, long from, long to) {
            if (capture == null) return false;
            List<Chunk> span = new List<Chunk>();
            lock (gate)
                foreach (Chunk chunk in chunks)
                    if (chunk.End > from && chunk.End - Ticks(chunk.Data.Length) < to) span.Add(chunk);
            if (span.Count == 0) return false;

            WaveFormat format = capture.WaveFormat;
            long total = Bytes(to - from, format);
            byte[] silence = new byte[format.AverageBytesPerSecond];
            using (WaveFileWriter writer = new WaveFileWriter(path, format)) {
                long written = 0;
                foreach (Chunk chunk in span) {
                    long start = Bytes(chunk.End - from, format) - chunk.Data.Length;
                    // The first piece is placed at its own time, after silence for any gap. Later,
                    // loopback delivers nothing while nothing plays, so a gap of more than a tenth
                    // of a second is written as silence; smaller differences are only the jitter
                    // of arrival times, and the sound stays continuous.
                    long gap = Math.Min(start, total) - written;
                    if (gap > (written == 0 ? 0 : format.AverageBytesPerSecond / 10))
                        for (; gap > 0; gap -= silence.Length) {
                            int part = (int)Math.Min(gap, silence.Length);
                            writer.Write(silence, 0, part);
                            written += part;
                        }
                    // The first piece may begin before the span; only its part inside is kept.
                    int skip = (int)Math.Max(0, Math.Min(chunk.Data.Length, -start));
                    int count = (int)Math.Max(0, Math.Min(chunk.Data.Length - skip, total - written));
                    writer.Write(chunk.Data, skip, count);
                    written += count;
                }
            }
            return true;
        }

        long Ticks(int bytes) { return bytes * 10000000L / capture.WaveFormat.AverageBytesPerSecond; }

        /// <summary>Clock units as bytes of this format, rounded down to whole sample frames.</summary>
        static long Bytes(long ticks, WaveFormat format) {
            long bytes = ticks * format.AverageBytesPerSecond / 10000000;
            return bytes - bytes % format.BlockAlign;
        }

        public void Dispose() {
            if (capture != null) capture.Dispose();
        }
    }
}
