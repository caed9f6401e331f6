/*
 * The one timebase shared by the video ring and the sound capture: a monotonic count in 100 ns
 * units, taken from the high-resolution performance counter, so it never jumps when the wall clock
 * is changed.
 */
using System.Diagnostics;

namespace LiteClip {
    static class Clock {
        /// <summary>Monotonic time in 100 ns units; 10000000 is one second.</summary>
        public static long Now() {
            long ticks = Stopwatch.GetTimestamp();
            // Whole seconds and the remainder are scaled apart, so the product can't overflow.
            return ticks / Stopwatch.Frequency * 10000000 + ticks % Stopwatch.Frequency * 10000000 / Stopwatch.Frequency;
        }
    }
}
