// Stand-in for the installed ALVAVIA Remote VNC application: records each start, then exits with
// APPLICATION_EXIT_CODE where that is set, else keeps running until it is ended.
using System;
using System.IO;
using System.Threading;

static class Application
{
    static int Main(string[] args)
    {
        File.AppendAllText(Environment.GetEnvironmentVariable("APPLICATION_LOG"),
            string.Join(" ", args) + " " +
            Environment.GetEnvironmentVariable("ALVAVIA_VNC_SERVICE_STOP_EVENT") + Environment.NewLine);
        string code = Environment.GetEnvironmentVariable("APPLICATION_EXIT_CODE");
        if (!string.IsNullOrEmpty(code)) return int.Parse(code);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
