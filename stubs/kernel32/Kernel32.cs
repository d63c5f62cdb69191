// Stand-in for the kernel32 job and process calls of the service's Native class, for Linux under
// Mono. kernel32.c exports the functions and hands each call here. Processes are started with
// System.Diagnostics.Process because Mono can wait only on handles it made itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

static class Kernel32
{
    // Copied from the service's Native class.
    const uint JobKillOnClose = 0x00002000;
    // Every Process stays referenced here: the service closes its handle itself, and a finalized
    // Process would close that handle a second time.
    static readonly Dictionary<long, Process> processes = new Dictionary<long, Process>();
    static readonly Dictionary<long, List<Process>> killOnClose = new Dictionary<long, List<Process>>();
    // Fake job and thread handles start high so they never meet Mono's own handle numbers.
    static long nextHandle = 0x40000000;

    static IntPtr CreateJobObjectW(IntPtr attributes, IntPtr name)
    {
        lock (processes) return new IntPtr(++nextHandle);
    }

    static int SetInformationJobObject(IntPtr job, int kind, IntPtr information, int size)
    {
        // LimitFlags follows the two 64-bit time limits of the basic limits.
        if ((Marshal.ReadInt32(information, 16) & JobKillOnClose) != 0)
            lock (processes) killOnClose[job.ToInt64()] = new List<Process>();
        return 1;
    }

    // Returns 0, or the errno that kernel32.c leaves for Marshal.GetLastWin32Error.
    static int CreateProcessW(IntPtr application, IntPtr commandLine, IntPtr directory, IntPtr information)
    {
        string executable = Marshal.PtrToStringUni(application);
        string line = Marshal.PtrToStringUni(commandLine);
        // The command line starts with the quoted executable; the rest are its arguments.
        string arguments = line.StartsWith("\"") ? line.Substring(line.IndexOf('"', 1) + 1) : "";
        if (!File.Exists(executable)) return 2;
        // Mono turns backslashes in FileName and WorkingDirectory into slashes, so the paths go
        // in the arguments; the parent-death signal ends the application with the service's
        // process, as a kill-on-close job does.
        var start = new ProcessStartInfo("setpriv", "--pdeathsig KILL -- env -C \"" +
            Marshal.PtrToStringUni(directory) + "\" mono \"" + executable + "\"" + arguments) {
            UseShellExecute = false
        };
        try {
            Process process = Process.Start(start);
            long thread;
            lock (processes) {
                processes[process.Handle.ToInt64()] = process;
                thread = ++nextHandle;
            }
            Marshal.WriteIntPtr(information, 0, process.Handle);
            Marshal.WriteIntPtr(information, IntPtr.Size, new IntPtr(thread));
            Marshal.WriteInt32(information, 2 * IntPtr.Size, process.Id);
            Marshal.WriteInt32(information, 2 * IntPtr.Size + 4, process.Id);
            return 0;
        } catch (System.ComponentModel.Win32Exception error) {
            return error.NativeErrorCode;
        }
    }

    static int AssignProcessToJobObject(IntPtr job, IntPtr process)
    {
        lock (processes)
            if (killOnClose.TryGetValue(job.ToInt64(), out List<Process> members))
                members.Add(processes[process.ToInt64()]);
        return 1;
    }

    // The process runs from the start, so it was never suspended.
    static int ResumeThread(IntPtr thread) => 0;

    static int GetExitCodeProcess(IntPtr process, IntPtr exitCode)
    {
        Process item;
        lock (processes) item = processes[process.ToInt64()];
        Marshal.WriteInt32(exitCode, item.ExitCode);
        return 1;
    }

    static int TerminateProcess(IntPtr process, int exitCode)
    {
        Process item;
        lock (processes) item = processes[process.ToInt64()];
        item.Kill();
        return 1;
    }

    static int CloseHandle(IntPtr handle)
    {
        List<Process> members;
        lock (processes) {
            if (!killOnClose.TryGetValue(handle.ToInt64(), out members)) return 1;
            killOnClose.Remove(handle.ToInt64());
        }
        foreach (Process member in members)
            if (!member.HasExited) member.Kill();
        return 1;
    }
}
