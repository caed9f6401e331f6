/*
 * Test helper: real transport streams from Debian's ffmpeg, made with the Recorder's own output
 * options, and a way to feed them to a VideoRing packet by packet as the Recorder does.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LiteClip.Tests {
    static class Streams {
        /// <summary>Seconds of a test picture at 30 fps; extra is put before the output options.</summary>
        public static byte[] Make(int seconds, string extra = "") {
            return Run("-hide_banner -loglevel error -f lavfi -i testsrc=size=320x240:rate=30 -t " + seconds + " -pix_fmt yuv420p "
                + extra + " -c:v libx264 -preset ultrafast -tune zerolatency -g 30 -bsf:v dump_extra"
                + " -f mpegts -mpegts_start_pid 0x100 -mpegts_pmt_start_pid 0x1000 pipe:1");
        }

        public static byte[] Run(string arguments) {
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            using (MemoryStream output = new MemoryStream()) {
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + arguments);
                return output.ToArray();
            }
        }

        /// <summary>Adds every packet whose PID passes, as the Recorder does.</summary>
        public static void Feed(VideoRing ring, byte[] stream, Func<int, bool> pid = null) {
            for (int at = 0; at + 188 <= stream.Length; at += 188)
                if (pid == null || pid(((stream[at + 1] & 0x1F) << 8) | stream[at + 2]))
                    ring.Add(stream, at, Clock.Now());
        }

        /// <summary>The length of a media file as ffprobe reads it.</summary>
        public static double Probe(string file) {
            string text;
            ProcessStartInfo info = new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info)) {
                text = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
            }
            return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
