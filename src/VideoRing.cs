/*
 * Buffers an MPEG transport stream as a rolling window of whole GOPs, so a recent stretch can be
 * handed out without copying. Add takes one packet at a time: it keeps the latest PAT and PMT,
 * unwraps video PTS values, and opens a new GOP at each random-access packet. Take returns the
 * wanted GOPs behind copies of PAT and PMT and pins their blocks, and each Take must be matched by
 * Release. One lock guards all state, because the reader thread adds while other threads take.
 */
using System;
using System.Collections.Generic;

namespace LiteClip {
    /// <summary>One closed group of pictures. <see cref="Blocks"/> come from a shared pool.</summary>
    sealed class Gop {
        /// <summary>
        /// 348 × 188 = 65424, so a block holds only whole packets and no packet is split across two
        /// blocks.
        /// </summary>
        public const int BlockSize = 65424; // 348 TS packets
        public long Pts;                    // 90 kHz, first frame
        public List<byte[]> Blocks = new List<byte[]>();
        /// <summary>
        /// Starting at BlockSize makes the first packet added to a new GOP allocate its first
        /// block.
        /// </summary>
        public int LastUsed = BlockSize;    // bytes used in the last block
    }

    /// <summary>A contiguous piece of the stream, in order, as far as the pipe delivered it.</summary>
    sealed class Snapshot {
        public long StartTime;              // Clock timebase
        public double Seconds;              // presentation length, GOP-aligned
        public List<byte[]> Buffers = new List<byte[]>();
        public List<int> Lengths = new List<int>();
    }

    /// <summary>
    /// Keeps the last N seconds of video as closed GOPs. GOPs that fall out of the window are
    /// evicted whole, and their blocks are reused.
    /// </summary>
    sealed class VideoRing {
        const int PacketSize = 188;
        const int VideoPid = 256;
        const int PmtPid = 4096;

        readonly long keepTicks;            // 90 kHz
        readonly int fps;
        readonly object gate = new object();
        readonly List<Gop> gops = new List<Gop>();
        readonly Stack<byte[]> pool = new Stack<byte[]>();
        readonly Queue<long> offsets = new Queue<long>();  // per closed GOP: recorder-to-Clock time of its PTS 0
        readonly byte[] pat = new byte[PacketSize], pmt = new byte[PacketSize];
        bool hasPat, hasPmt;
        long lastPts, lastRawPts = -1, wrap;
        long gopOffset = long.MaxValue;     // the forming GOP's min over its PTS 0 values
        /// <summary>
        /// Count of Take calls not yet released. While it is above zero, evicted blocks are dropped
        /// instead of pooled, because a snapshot may still be reading them.
        /// </summary>
        int pinned;

        public VideoRing(int seconds, int fps) { keepTicks = seconds * 90000L; this.fps = fps; }

        public void Reset() {
            lock (gate) { gops.Clear(); offsets.Clear(); hasPat = hasPmt = false; lastPts = 0; lastRawPts = -1; wrap = 0; gopOffset = long.MaxValue; }
        }

        public double BufferedSeconds { get { lock (gate) return gops.Count == 0 ? 0 : (lastPts - gops[0].Pts) / 90000.0; } }

        /// <summary>One aligned 188-byte TS packet.</summary>
        public void Add(byte[] source, int at, long now) {
            lock (gate) {
                // The 13-bit PID spans the low five bits of byte 1 and all of byte 2.
                int pid = ((source[at + 1] & 0x1F) << 8) | source[at + 2];
                if (pid == 0) { Buffer.BlockCopy(source, at, pat, 0, PacketSize); hasPat = true; }
                else if (pid == PmtPid) { Buffer.BlockCopy(source, at, pmt, 0, PacketSize); hasPmt = true; }

                // Payload-unit-start flag: a PES header, and so a PTS, can only begin in such a
                // packet.
                bool start = (source[at + 1] & 0x40) != 0;
                if (pid == VideoPid && start) {
                    bool adaptation = (source[at + 3] & 0x20) != 0;
                    // The random-access bit sits in the adaptation-field flags, which are read
                    // only when the field's length byte is non-zero.
                    bool randomAccess = adaptation && source[at + 4] > 0 && (source[at + 5] & 0x40) != 0;
                    long pts = ReadPts(source, at, adaptation);
                    if (pts >= 0) {
                        // PTS are 33 bits and wrap around; keep them monotonic.
                        if (lastRawPts >= 0 && pts < lastRawPts - (1L << 32)) wrap += 1L << 33;
                        // For example, after a raw PTS of 8589934000, a raw 500 is more than 2^32
                        // lower, so wrap grows by 2^33 and the stored PTS becomes 8589935092.
                        lastRawPts = pts; pts += wrap;
                        lastPts = pts;
                        // pts * 1000 / 9 converts 90 kHz ticks to the Clock timebase, so the
                        // difference estimates where PTS 0 falls on the Clock. The minimum is kept
                        // because the least delayed packet gives the tightest estimate.
                        gopOffset = Math.Min(gopOffset, now - pts * 1000 / 9);
                    }
                    // A GOP opens only at a packet that both marks random access and carries a
                    // PTS.
                    if (randomAccess && pts >= 0) StartGop(pts);
                }
                // Packets that arrive before the first GOP are dropped. PAT and PMT still reach
                // snapshots through their saved copies.
                if (gops.Count == 0) return;
                var current = gops[gops.Count - 1];
                if (current.LastUsed == Gop.BlockSize) {
                    current.Blocks.Add(pool.Count > 0 ? pool.Pop() : new byte[Gop.BlockSize]);
                    current.LastUsed = 0;
                }
                Buffer.BlockCopy(source, at, current.Blocks[current.Blocks.Count - 1], current.LastUsed, PacketSize);
                current.LastUsed += PacketSize;
            }
        }

        void StartGop(long pts) {
            // The GOP that just ended gets the offset its PTS 0 was observed at.
            if (gopOffset != long.MaxValue) {
                offsets.Enqueue(gopOffset);
                while (offsets.Count > 20) offsets.Dequeue();
                gopOffset = long.MaxValue;
            }
            // Evict while the *rest* of the buffer is still at least a full window long.
            while (gops.Count >= 2 && pts - gops[1].Pts >= keepTicks) {
                // Example with a 30 s window: GOPs at 0, 1 and 2 s and a new one at 31 s. Since 31
                // − 1 ≥ 30, the 0 s GOP goes; then 31 − 2 < 30, so eviction stops. The pool keeps
                // at most 128 spare blocks.
                if (pinned == 0) foreach (var b in gops[0].Blocks) if (pool.Count < 128) pool.Push(b);
                gops.RemoveAt(0);
            }
            gops.Add(new Gop { Pts = pts });
        }

        static long ReadPts(byte[] p, int at, bool adaptation) {
            // The PES header follows the 4-byte TS header and, when present, the adaptation field
            // plus its length byte.
            int head = at + 4 + (adaptation ? 1 + p[at + 4] : 0);
            if (head + 14 > at + PacketSize) return -1;
            // Requires the PES start code 00 00 01 and the PTS-present flag, and needs all 14
            // header bytes inside this packet.
            if (p[head] != 0 || p[head + 1] != 0 || p[head + 2] != 1 || (p[head + 7] & 0x80) == 0) return -1;
            int b = head + 9;
            // The 33-bit PTS is packed into five bytes around marker bits, as 3 + 8 + 7 + 8 + 7
            // bits.
            return ((long)(p[b] >> 1 & 7) << 30) | ((long)p[b + 1] << 22) | ((long)(p[b + 2] >> 1) << 15) | ((long)p[b + 3] << 7) | ((long)p[b + 4] >> 1);
        }

        /// <summary>Pins the GOP-aligned last <paramref name="seconds"/>; null if there is nothing to save yet.</summary>
        public Snapshot Take(int seconds) {
            lock (gate) {
                if (gops.Count == 0 || !hasPat || !hasPmt) return null;
                long start = lastPts - seconds * 90000L;
                int first = 0;
                // Searches back from the newest GOP for the latest one starting at or before the
                // cut, so the clip covers at least the requested length. If none starts that
                // early, first stays 0 and the whole buffer is used.
                for (int i = gops.Count - 1; i >= 0; i--) if (gops[i].Pts <= start) { first = i; break; }
                var snapshot = new Snapshot();
                // PAT and PMT are cloned because later packets overwrite them; GOP blocks are
                // shared and protected only by pinning.
                snapshot.Buffers.Add((byte[])pat.Clone()); snapshot.Lengths.Add(PacketSize);
                snapshot.Buffers.Add((byte[])pmt.Clone()); snapshot.Lengths.Add(PacketSize);
                for (int i = first; i < gops.Count; i++)
                    for (int j = 0; j < gops[i].Blocks.Count; j++) {
                        snapshot.Buffers.Add(gops[i].Blocks[j]);
                        snapshot.Lengths.Add(j == gops[i].Blocks.Count - 1 ? gops[i].LastUsed : Gop.BlockSize);
                    }
                // Uses the earliest PTS-0 estimate across the forming GOP and the last 20 closed
                // ones.
                long offset = gopOffset;
                foreach (long o in offsets) offset = Math.Min(offset, o);
                // PTS 0 maps to `offset` on the Clock.
                snapshot.StartTime = gops[first].Pts * 1000 / 9 + offset;
                // One frame time is added because lastPts marks the start of the last frame. At 30
                // fps, a first GOP at 0 and lastPts of 900000 give 10 + 1/30 seconds.
                snapshot.Seconds = (lastPts - gops[first].Pts) / 90000.0 + 1.0 / fps;
                pinned++;
                return snapshot;
            }
        }

        /// <summary>
        /// Must follow every Take that returned a snapshot; unbalanced calls leave evicted blocks
        /// out of the pool.
        /// </summary>
        public void Release() { lock (gate) pinned--; }
    }
}
