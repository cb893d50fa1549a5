/*
 * Creates an unnamed job object, sets its kill-on-close limit, then assigns the given process to
 * the job, in that order, so the process never sits in the job without the limit. If any step
 * fails, the handle is disposed and InvalidOperationException is thrown. Disposing a ChildJob
 * closes its handle. When no other handle to the job remains, the OS then ends the processes in
 * the job.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TELTADOR;

/// <summary>
/// Ties the runtime's lifetime to this process on Windows: when the process ends for
/// any reason — clean exit, crash, force-kill — the OS closes the last handle to this
/// job object and terminates everything we put in it.
/// </summary>
sealed class ChildJob : IDisposable
{
    /// <summary>
    /// Win32 JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE flag, placed in the basic limit flags.
    /// </summary>
    const uint KillOnClose = 0x2000;

    readonly SafeFileHandle handle;

    public ChildJob(Process process)
    {
        handle = CreateJobObject(IntPtr.Zero, null);
        var limits = new Limits { Basic = { Flags = KillOnClose } };
        // The checks short-circuit in order: an invalid handle skips the Win32 calls. Information
        // class 9 is the extended limit class, which is why the full Limits struct is passed with
        // its marshalled size.
        if (handle.IsInvalid
            || !SetInformationJobObject(handle, 9, ref limits, (uint)Marshal.SizeOf<Limits>())
            || !AssignProcessToJobObject(handle, process.Handle))
        {
            handle.Dispose();
            throw new InvalidOperationException("Could not attach the node process to this window.");
        }
    }

    /// <summary>
    /// Closing this handle ends the node process unless another handle to the job is still open.
    /// </summary>
    public void Dispose() => handle.Dispose();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(SafeFileHandle job, int type, ref Limits info, uint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);

    // The Win32 extended job limit structs, in their native layout.
    struct BasicLimit
    {
        /// <summary>
        /// Field order and sizes must match the native struct exactly, since the OS reads the
        /// struct by layout; nuint fields follow the pointer size of the process.
        /// </summary>
        public long PerProcess;
        public long PerJob;
        public uint Flags;
        public nuint Min;
        public nuint Max;
        public uint Active;
        public nuint Affinity;
        public uint Priority;
        public uint Scheduling;
    }
    struct Io
    {
        public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
    }
    struct Limits
    {
        /// <summary>
        /// The basic limit comes first in the layout, and Flags inside it carries the kill-on-close
        /// bit; the other fields stay zero.
        /// </summary>
        public BasicLimit Basic;
        public Io Io;
        public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
}
