/*
 * Runs as a Windows service that launches the installed executable with a "--service-host"
 * argument inside a kill-on-close job object and supervises it on a background thread. OnStart
 * requires LocalSystem, validates the install path, and creates a uniquely named global
 * manual-reset event whose only access rule grants LocalSystem. It publishes the event's name in
 * an environment variable, which the child inherits because CreateProcessW gets a null environment
 * block, then starts the first worker and hands it to the monitor thread. The monitor restarts
 * workers that fail and stops the service after a clean exit or once the restart budget is spent.
 * StopWorker signals the shared event, joins the monitor, and only then tears down the event and
 * variable.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

internal sealed class AlvaviaRemoteVncService : ServiceBase
{
    // The Service executes the installed Application, never the calling process.
    private const string Application = "ALVAVIA-Remote-VNC.exe";
    /// <summary>
    /// Relative to a Program Files root; GetInstalledApplicationPath accepts only the base
    /// directory equal to a root combined with this.
    /// </summary>
    private const string InstallDirectory = @"ALVAVIA\RemoteVNC";
    /// <summary>
    /// Set in OnStart before the first Worker.Start so the child can read it, and cleared whenever
    /// the service stops or fails to start.
    /// </summary>
    private const string StopEventVariable = "ALVAVIA_VNC_SERVICE_STOP_EVENT";
    /// <summary>
    /// How long the monitor lets a signalled worker exit by itself before disposing it; OnStop asks
    /// the service manager for 5 seconds beyond this.
    /// </summary>
    private const int ShutdownWaitMilliseconds = 25000;
    // A bounded restart budget prevents a repeatedly failing process from looping forever.
    private const int MaxRestarts = 3;
    /// <summary>
    /// A worker that runs at least this long resets the failure count, so the budget only counts
    /// failures close together.
    /// </summary>
    private const int StableRuntimeMilliseconds = 60000;
    private string applicationPath;
    /// <summary>
    /// Shared by OnStart, the monitor thread and StopWorker; it is null whenever the service is not
    /// running.
    /// </summary>
    private EventWaitHandle stopEvent;
    /// <summary>
    /// Swapped to null by StopWorker, which marks that teardown has begun.
    /// </summary>
    private Thread monitor;

    private AlvaviaRemoteVncService()
    {
        ServiceName = "ALVAVIARemoteVNC";
        CanStop = true;
        CanShutdown = true;
    }

    private static void Main()
    {
        using (var service = new AlvaviaRemoteVncService()) ServiceBase.Run(service);
    }

    protected override void OnStart(string[] args)
    {
        // Throwing here makes OnStart fail, so the service never starts under another account.
        using (var currentIdentity = WindowsIdentity.GetCurrent())
            if (!currentIdentity.IsSystem)
                throw new InvalidOperationException("O serviço deve ser executado como LocalSystem.");

        applicationPath = GetInstalledApplicationPath();
        // The random suffix keeps the name from being known ahead of time; the Global prefix puts
        // it in the namespace shared across sessions.
        string eventName = @"Global\ALVAVIARemoteVNC.ServiceStop." + Guid.NewGuid().ToString("N");
        var security = new EventWaitHandleSecurity();
        // Drops inherited rules, so the single LocalSystem rule added next is the whole access
        // list.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            EventWaitHandleRights.FullControl, AccessControlType.Allow));
        stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName,
            out bool createdNew, security);
        Worker firstWorker = null;
        try {
            // createdNew is false when an object with this name already existed and was opened, so
            // it is rejected rather than used.
            if (!createdNew) throw new InvalidOperationException("O evento privado de parada já existe.");
            Environment.SetEnvironmentVariable(StopEventVariable, eventName);
            firstWorker = Worker.Start(applicationPath);
            // The monitor takes ownership of firstWorker and disposes it; OnStart does not touch
            // it again on success.
            monitor = new Thread(() => MonitorWorker(firstWorker)) {
                Name = "ALVAVIA Remote VNC service supervisor", IsBackground = true
            };
            monitor.Start();
        } catch {
            // Undoes whatever succeeded before the failure, in reverse order, and rethrows so the
            // start is reported as failed.
            if (firstWorker != null) firstWorker.Dispose();
            stopEvent.Dispose();
            stopEvent = null;
            Environment.SetEnvironmentVariable(StopEventVariable, null);
            throw;
        }
    }

    protected override void OnStop()
    {
        RequestAdditionalTime(ShutdownWaitMilliseconds + 5000);
        StopWorker();
    }

    protected override void OnShutdown() => StopWorker();

    private void StopWorker()
    {
        // Exchange lets only the first caller among OnStop, OnShutdown and the queued Stop() do
        // teardown; later calls return at once.
        Thread current = Interlocked.Exchange(ref monitor, null);
        if (current == null) return;
        stopEvent.Set();
        // The monitor may still be waiting up to ShutdownWaitMilliseconds for the worker, so the
        // event is disposed only after it has finished.
        current.Join();
        stopEvent.Dispose();
        stopEvent = null;
        Environment.SetEnvironmentVariable(StopEventVariable, null);
    }

    private void MonitorWorker(Worker current)
    {
        try {
            int failures = 0;
            while (true) {
                int code;
                var stopwatch = Stopwatch.StartNew();
                // Disposing closes the job handle; with the kill-on-close limit, processes left in
                // the job are ended once no other handle to it remains.
                using (current) {
                // Index 0 means the stop event fired first; the worker then gets up to 25 seconds
                // before disposal ends it through the job.
                if (WaitHandle.WaitAny(new WaitHandle[] { stopEvent, current.Process }) == 0) {
                    current.Process.WaitOne(ShutdownWaitMilliseconds);
                    return;
                }
                // Read inside the using block because the process handle is closed on disposal.
                code = current.ExitCode();
                }
                // Example: a worker that ran 90 seconds and then crashed resets failures to 0, so
                // it is restarted.
                if (stopwatch.ElapsedMilliseconds >= StableRuntimeMilliseconds) failures = 0;
                // Trace: the first launch plus restarts that raise failures to 1, 2 and 3 give
                // four quick runs; a fourth quick failure stops the service with 1067.
                if (code == 0 || failures == MaxRestarts) {
                    StopAfterWorkerExit(code == 0 ? 0 : 1067);
                    return;
                }
                // The 5-second pause ends early on a stop signal, and no new worker is started.
                if (stopEvent.WaitOne(5000)) return;
                failures++;
                current = Worker.Start(applicationPath);
            }
        } catch (Win32Exception error) {
            StopAfterWorkerExit(error.NativeErrorCode);
        }
    }

    private void StopAfterWorkerExit(int errorCode)
    {
        // ServiceBase reports this value to the service manager when the service stops.
        ExitCode = errorCode;
        if (errorCode != 0)
            try {
                EventLog.WriteEntry("O processo do ALVAVIA Remote VNC foi encerrado. Código " +
                    errorCode + ".", EventLogEntryType.Error);
            } catch (Win32Exception) {
            } catch (InvalidOperationException) {
            } catch (System.Security.SecurityException) {
            }
        // Stop runs OnStop, which joins the monitor; queuing it on the thread pool keeps the
        // monitor thread from joining itself.
        ThreadPool.QueueUserWorkItem(_ => Stop());
    }

    private static string GetInstalledApplicationPath()
    {
        // The trailing separator is trimmed so the comparison against Program
        // Files\ALVAVIA\RemoteVNC matches exactly.
        string directory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // The environment variable gives the 64-bit Program Files path even when the process is
        // 32-bit; it may be unset.
        string programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
        if (!IsExpectedDirectory(directory, programFiles) &&
            !IsExpectedDirectory(directory, programFilesX86) &&
            !IsExpectedDirectory(directory, programW6432))
            throw new InvalidOperationException("Instale o serviço na pasta do aplicativo em Program Files.");

        string path = Path.Combine(directory, Application);
        // Walks from the executable up through every ancestor to the root, where GetDirectoryName
        // returns null; any reparse point fails the start, and a missing file throws from
        // GetAttributes.
        for (string item = path; item != null; item = Path.GetDirectoryName(item))
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("A pasta e os arquivos do serviço devem ser locais e diretos.");
        return path;
    }

    private static bool IsExpectedDirectory(string directory, string programFiles)
    {
        // A null or empty root never matches, so an unset ProgramW6432 is ignored.
        return !string.IsNullOrEmpty(programFiles) &&
            string.Equals(directory, Path.Combine(programFiles, InstallDirectory),
                StringComparison.OrdinalIgnoreCase);
    }

    private static Win32Exception LastWin32Error()
    {
        // Must run right after the failing call, before another call can overwrite the thread's
        // last error.
        return new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Owns the job handle and the process handle; Dispose closes both.
    /// </summary>
    private sealed class Worker : IDisposable
    {
        private readonly IntPtr job;
        internal readonly WaitHandle Process;

        private Worker(IntPtr job, IntPtr process)
        {
            this.job = job;
            // The SafeWaitHandle owns the raw handle, so disposing Process closes it.
            Process = new ProcessWaitHandle(process);
        }

        internal static Worker Start(string executable)
        {
            IntPtr job = Native.CreateJobObjectW(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw LastWin32Error();
            var information = new Native.ProcessInformation();
            bool transferred = false;
            bool resumed = false;
            try {
                var limits = new Native.ExtendedJobLimits();
                // Makes closing the job handle end every process in the job.
                limits.Basic.LimitFlags = Native.JobKillOnClose;
                if (!Native.SetInformationJobObject(job, Native.JobExtendedLimits, ref limits,
                        (uint)Marshal.SizeOf(typeof(Native.ExtendedJobLimits))))
                    throw LastWin32Error();
                var startup = new Native.StartupInfo();
                startup.Size = (uint)Marshal.SizeOf(typeof(Native.StartupInfo));
                // CreateProcessW may write into the command-line buffer, so a writable
                // StringBuilder is passed instead of a string.
                var commandLine = new StringBuilder("\"" + executable + "\" --service-host");
                // Created suspended so the process is in the job before any of its code runs.
                if (!Native.CreateProcessW(executable, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                        Native.CreateSuspended | Native.CreateNoWindow, IntPtr.Zero,
                        Path.GetDirectoryName(executable), ref startup, out information))
                    throw LastWin32Error();
                if (!Native.AssignProcessToJobObject(job, information.Process)) throw LastWin32Error();
                // Set before resuming: once the process is in the job, the finally block relies on
                // closing the job rather than on TerminateProcess.
                resumed = true;
                // ResumeThread returns uint.MaxValue on failure.
                if (Native.ResumeThread(information.Thread) == uint.MaxValue) throw LastWin32Error();
                var worker = new Worker(job, information.Process);
                // After this point the finally block closes only the thread handle; the Worker
                // owns the rest.
                transferred = true;
                return worker;
            } finally {
                // The thread handle is not needed after resuming, so it is closed on every path.
                if (information.Thread != IntPtr.Zero) Native.CloseHandle(information.Thread);
                if (!transferred) {
                    if (information.Process != IntPtr.Zero) {
                        if (!resumed)
                            Native.TerminateProcess(information.Process, 1);
                        Native.CloseHandle(information.Process);
                    }
                    Native.CloseHandle(job);
                }
            }
        }

        internal int ExitCode()
        {
            if (!Native.GetExitCodeProcess(Process.SafeWaitHandle, out uint code)) throw LastWin32Error();
            // Casting uint to int turns codes of 0x80000000 and above into negative numbers, which
            // the monitor still treats as failures.
            return (int)code;
        }

        public void Dispose()
        {
            Native.CloseHandle(job);
            Process.Dispose();
        }
    }

    /// <summary>
    /// Wraps a process handle so it can be passed to WaitHandle.WaitAny together with the stop
    /// event.
    /// </summary>
    private sealed class ProcessWaitHandle : WaitHandle
    {
        internal ProcessWaitHandle(IntPtr process)
        {
            SafeWaitHandle = new SafeWaitHandle(process, true);
        }
    }

    private static class Native
    {
        /// <summary>
        /// The information class for the extended limit structure passed to
        /// SetInformationJobObject.
        /// </summary>
        internal const int JobExtendedLimits = 9;
        internal const uint JobKillOnClose = 0x00002000;
        internal const uint CreateSuspended = 0x00000004;
        internal const uint CreateNoWindow = 0x08000000;
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern IntPtr CreateJobObjectW(IntPtr attributes, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetInformationJobObject(IntPtr job, int kind,
            ref ExtendedJobLimits information, uint size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        internal static extern bool CreateProcessW(
            string application,
            StringBuilder commandLine,
            IntPtr processAttributes,
            IntPtr threadAttributes,
            bool inheritHandles,
            uint flags,
            IntPtr environment,
            string currentDirectory,
            ref StartupInfo startup,
            out ProcessInformation process);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetExitCodeProcess(SafeWaitHandle process, out uint exitCode);
        [DllImport("kernel32.dll")]
        internal static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Field order and types must match the native layout; UIntPtr fields take pointer size so
        /// Marshal.SizeOf is right on both 32-bit and 64-bit.
        /// </summary>
        internal struct BasicJobLimits
        {
            internal long PerProcessUserTimeLimit;
            internal long PerJobUserTimeLimit;
            internal uint LimitFlags;
            internal UIntPtr MinimumWorkingSetSize;
            internal UIntPtr MaximumWorkingSetSize;
            internal uint ActiveProcessLimit;
            internal UIntPtr Affinity;
            internal uint PriorityClass;
            internal uint SchedulingClass;
        }

        internal struct ExtendedJobLimits
        {
            internal BasicJobLimits Basic;
            internal IoCounters Counters;
            internal UIntPtr ProcessMemoryLimit;
            internal UIntPtr JobMemoryLimit;
            internal UIntPtr PeakProcessMemoryUsed;
            internal UIntPtr PeakJobMemoryUsed;
        }

        internal struct IoCounters
        {
            internal ulong ReadOperationCount;
            internal ulong WriteOperationCount;
            internal ulong OtherOperationCount;
            internal ulong ReadTransferCount;
            internal ulong WriteTransferCount;
            internal ulong OtherTransferCount;
        }

        internal struct ProcessInformation
        {
            internal IntPtr Process;
            internal IntPtr Thread;
            internal uint ProcessId;
            internal uint ThreadId;
        }

        /// <summary>
        /// Unicode marshalling matches CreateProcessW; Size must be set to the structure size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            internal uint Size;
            internal string Reserved;
            internal string Desktop;
            internal string Title;
            internal uint X;
            internal uint Y;
            internal uint XSize;
            internal uint YSize;
            internal uint XCountChars;
            internal uint YCountChars;
            internal uint FillAttribute;
            internal uint Flags;
            internal ushort ShowWindow;
            internal ushort ReservedSize;
            internal IntPtr ReservedData;
            internal IntPtr StdInput;
            internal IntPtr StdOutput;
            internal IntPtr StdError;
        }
    }
}
