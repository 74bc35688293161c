using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Ralnovia.Core.Logging;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform;

/// <summary>
/// A Win32 job object that holds the app's worker processes (the local recognition worker,
/// whisper-server). It is made with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE, so when its handle
/// closes — on Dispose, or when Windows tears the app down after a crash — every attached
/// worker is killed with it rather than left running without its owner.
/// </summary>
public sealed class WorkerJob : IDisposable
{
    private readonly SafeWaitHandle? _job;

    public WorkerJob()
    {
        if (!OperatingSystem.IsWindows()) return;
        var job = NativeMethods.CreateJobObjectW(0, null);
        if (job.IsInvalid)
        {
            Log.Warn("worker job: CreateJobObject failed with " + Marshal.GetLastWin32Error());
            job.Dispose();
            return;
        }
        var limits = new Win32.JobObjectExtendedLimitInformation
        {
            BasicLimitInformation = { LimitFlags = Win32.JobObjectLimitKillOnJobClose }
        };
        if (!NativeMethods.SetInformationJobObject(job, Win32.JobObjectExtendedLimitInformationClass,
                ref limits, (uint)Marshal.SizeOf<Win32.JobObjectExtendedLimitInformation>()))
        {
            Log.Warn("worker job: SetInformationJobObject failed with " + Marshal.GetLastWin32Error());
            job.Dispose();
            return;
        }
        _job = job;
    }

    /// <summary>Puts a started worker into the job; it then ends when the app does.</summary>
    public void Attach(Process process)
    {
        var job = _job;
        if (job is null || job.IsClosed) return;
        try
        {
            if (!NativeMethods.AssignProcessToJobObject(job, process.Handle))
                Log.Warn("worker job: AssignProcessToJobObject failed with " + Marshal.GetLastWin32Error());
        }
        catch (InvalidOperationException)
        {
            // The process has already exited; there is nothing left to hold.
        }
    }

    public void Dispose() => _job?.Dispose();
}
