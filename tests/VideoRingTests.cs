/*
 * VideoRing fed with real transport streams: eviction keeps the window, Take hands out PAT, PMT and
 * whole GOPs that ffmpeg can read back, nothing is taken before PAT and PMT, and a PTS wrap keeps
 * time running forward.
 */
using System.IO;
using Xunit;

namespace LiteClip.Tests {
    public class VideoRingTests {
        static int Pid(byte[] packet) { return ((packet[1] & 0x1F) << 8) | packet[2]; }

        [Fact]
        public void EvictionKeepsTheWindow() {
            VideoRing ring = new VideoRing(2, 30);
            Streams.Feed(ring, Streams.Make(6));
            // Whole GOPs of one second go, so between the window and one GOP more stays.
            Assert.InRange(ring.BufferedSeconds, 2.0, 3.0);
        }

        [Fact]
        public void TakeGivesPatPmtAndWholeGopsFfmpegCanRead() {
            VideoRing ring = new VideoRing(30, 30);
            Streams.Feed(ring, Streams.Make(6));
            Snapshot snapshot = ring.Take(3);
            try {
                Assert.Equal(0, Pid(snapshot.Buffers[0]));
                Assert.Equal(0x1000, Pid(snapshot.Buffers[1]));
                // A GOP starts on a whole second here, so at least 3 and at most 4 seconds come back.
                Assert.InRange(snapshot.Seconds, 3.0, 4.1);
                string file = Path.GetTempFileName();
                using (FileStream stream = File.Create(file))
                    for (int i = 0; i < snapshot.Buffers.Count; i++) stream.Write(snapshot.Buffers[i], 0, snapshot.Lengths[i]);
                Assert.InRange(Streams.Probe(file), snapshot.Seconds - 0.1, snapshot.Seconds + 0.1);
                File.Delete(file);
            } finally { ring.Release(); }
        }

        [Fact]
        public void NothingIsTakenBeforePatAndPmt() {
            VideoRing ring = new VideoRing(30, 30);
            Streams.Feed(ring, Streams.Make(2), pid => pid == 0x100);
            Assert.True(ring.BufferedSeconds > 1);
            Assert.Null(ring.Take(1));
        }

        [Fact]
        public void APtsWrapKeepsTimeIncreasing() {
            VideoRing ring = new VideoRing(30, 30);
            // 2^33 ticks of 90 kHz are about 95443.7 seconds, so the PTS wraps two seconds in.
            byte[] stream = Streams.Make(5, "-output_ts_offset 95441.7");
            double last = 0;
            for (int at = 0; at + 188 <= stream.Length; at += 188) {
                ring.Add(stream, at, Clock.Now());
                Assert.True(ring.BufferedSeconds >= last);
                last = ring.BufferedSeconds;
            }
            Assert.InRange(last, 4.5, 5.0);
        }
    }
}
