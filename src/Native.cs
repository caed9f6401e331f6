/*
 * The few Windows calls that the recorder and the heartbeat make directly: window visibility and
 * placement, the monitor handle that gfxcapture takes, and one job object that ends every ffmpeg
 * started by this process when the process ends, even after a crash.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiteClip {
    static class Native {
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, int flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(System.Drawing.Point point, int flags);
        [DllImport("kernel32.dll")] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimits {                 // JOBOBJECT_EXTENDED_LIMIT_INFORMATION
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public int LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public int ActiveProcessLimit;
            public UIntPtr Affinity;
            public int PriorityClass, SchedulingClass;
            public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        /// <summary>
        /// Made once. The handle is never closed, so the job ends only with this process, and then
        /// kill-on-close ends every process in it.
        /// </summary>
        static readonly Lazy<IntPtr> job = new Lazy<IntPtr>(delegate () {
            IntPtr handle = CreateJobObject(IntPtr.Zero, null);
            ExtendedLimits limits = new ExtendedLimits { LimitFlags = 0x2000 };    // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            SetInformationJobObject(handle, 9 /*JobObjectExtendedLimitInformation*/, ref limits, Marshal.SizeOf(typeof(ExtendedLimits)));
            return handle;
        });

        /// <summary>The HMONITOR of the screen, found from its centre.</summary>
        public static IntPtr MonitorHandle(Screen screen) {
            System.Drawing.Rectangle bounds = screen.Bounds;
            return MonitorFromPoint(new System.Drawing.Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2), 2 /*MONITOR_DEFAULTTONEAREST*/);
        }

        /// <summary>Ties the process's life to ours; a failure is only logged, since recording can go on without it.</summary>
        public static void KillWithParent(Process process) {
            try {
                if (!AssignProcessToJobObject(job.Value, process.Handle))
                    Log.Write("Could not tie ffmpeg to LiteClip: error " + Marshal.GetLastWin32Error());
            } catch (Exception e) { Log.Write("Could not tie ffmpeg to LiteClip: " + e.Message); }
        }
    }
}
