// Each test starts the service through mono-service on an install folder of its own, as a user
// would; run as root, since the service accepts only LocalSystem.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Each test gets a fresh temporary root that serves as the program-files folder and also holds the
/// application log, the event log folder and the service lock file. Run is the only way tests
/// launch anything: either a bash script from the stubs folder or mono-service, with environment
/// variables steering the service and application into that root. Tests then judge the outcome from
/// the application log lines and the event log entry files. The constructor must set the root
/// before any Run, and Dispose removes the whole tree afterwards.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// Resolved once for the class; if no ancestor of the base directory has a stubs folder, the
    /// type initializer throws and every test fails.
    /// </summary>
    private static readonly string Stubs = FindStubs();
    private readonly string programFiles;
    private readonly string applicationLog;

    public ServiceTests()
    {
        // The "N" format gives 32 hex digits without dashes, so parallel tests never share a root.
        programFiles = Path.Combine(Path.GetTempPath(), "remotevnc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(programFiles);
        applicationLog = Path.Combine(programFiles, "application.log");
    }

    public void Dispose() => Directory.Delete(programFiles, true);

    [Fact]
    public void CleanExitEndsTheServiceWithoutRestartOrEventLogEntry()
    {
        Run("start-service", "", "0");
        string run = Assert.Single(File.ReadAllLines(applicationLog));
        // The logged line is the application's arguments followed by the stop-event variable, so
        // this single match checks both.
        Assert.Matches(@"^--service-host Global\\ALVAVIARemoteVNC\.ServiceStop\.[0-9a-f]{32}$", run);
        Assert.Empty(EventLogEntries());
    }

    [Fact]
    public void FailingApplicationIsRestartedThreeTimesThenLogged1067()
    {
        var stopwatch = Stopwatch.StartNew();
        Run("start-service", "", "1");
        // Four lines: the first start plus three restarts, since each start appends one line.
        Assert.Equal(4, File.ReadAllLines(applicationLog).Length);
        // Three restarts, each after a five-second pause.
        Assert.InRange(stopwatch.Elapsed.TotalSeconds, 15, 30);
        string entry = Assert.Single(EventLogEntries());
        Assert.Contains("EntryType: " + (int)EventLogEntryType.Error, entry);
        // TrimEnd drops the trailing newline that the entry file ends with.
        Assert.EndsWith("Código 1067.", entry.TrimEnd());
    }

    [Fact]
    public void ServiceRefusesToStartOutsideItsDirectInstallFolder()
    {
        string expected = Path.Combine(programFiles, @"ALVAVIA\RemoteVNC");
        string elsewhere = Path.Combine(programFiles, "elsewhere", @"ALVAVIA\RemoteVNC");
        // Run itself asserts exit code 0 for install-service, so a failed install stops the test
        // here.
        Run("install-service", elsewhere, null);
        Assert.Equal(1, Run("mono-service", elsewhere, null));

        // Mono's -d: resolves a linked folder to its target, so this one is refused as elsewhere;
        // the linked application below is what reaches the reparse-point check.
        Link(elsewhere, expected);
        Assert.Equal(1, Run("mono-service", expected, null));
        // Deleting the symbolic link removes only the link, which leaves the target folder in
        // place for the next install.
        File.Delete(expected);

        Run("install-service", expected, null);
        string application = Path.Combine(expected, "ALVAVIA-Remote-VNC.exe");
        File.Delete(application);
        Assert.Equal(1, Run("mono-service", expected, null));

        Link(Path.Combine(elsewhere, "ALVAVIA-Remote-VNC.exe"), application);
        Assert.Equal(1, Run("mono-service", expected, null));
        // None of the four refused starts reached the application, so it never created its log.
        Assert.False(File.Exists(applicationLog));
    }

    private static void Link(string target, string link)
    {
        Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
    }

    private string[] EventLogEntries()
    {
        string folder = Path.Combine(programFiles, "eventlog");
        // Each file under the folder counts as one entry; with no folder, there are no entries.
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray()
            : new string[0];
    }

    // Runs a stub command, or mono-service.exe on a laid-out folder, with the test's own
    // environment, and returns its exit code.
    private int Run(string command, string folder, string exitCode)
    {
        // mono-service gets the install folder through -d: and a lock file inside the root through
        // -l:; any other command is a stubs script that takes the folder as its only argument.
        var start = command == "mono-service"
            ? new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe \"-d:" + folder + "\" \"-l:" +
                Path.Combine(programFiles, "service.lock") + "\" RemoteVNC.Service.exe")
            : new ProcessStartInfo("bash", "\"" + Path.Combine(Stubs, command) + "\" \"" + folder + "\"");
        start.UseShellExecute = false;
        start.EnvironmentVariables["ProgramW6432"] = programFiles;
        start.EnvironmentVariables["APPLICATION_LOG"] = applicationLog;
        // The application parses this value as its exit code; when it is empty, the application
        // keeps running until it is ended.
        start.EnvironmentVariables["APPLICATION_EXIT_CODE"] = exitCode;
        start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(programFiles, "eventlog");
        using (var process = Process.Start(start)) {
            // After 60 seconds the process is killed and the test fails with a timeout instead of
            // hanging.
            if (!process.WaitForExit(60000)) {
                process.Kill();
                throw new TimeoutException(command + " não terminou em 60 s.");
            }
            if (command == "install-service") Assert.Equal(0, process.ExitCode);
            return process.ExitCode;
        }
    }

    private static string FindStubs()
    {
        // Walks up from the test binary's folder to the filesystem root, taking the first stubs
        // folder it finds.
        for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                return Path.Combine(folder.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }
}
