// Stand-in for the Windows Service Control Manager, compiled into the server only where the build
// does not run on Windows (Mono's ServiceController throws NotImplementedException there). It has
// just the members that SetupWindow calls: Start runs this same program as the service under
// Mono's service host (mono-service with a lock file and --service), Status tells whether the
// process in the lock file runs (Running once the host handles SIGTERM, which it does after
// OnStart), and Stop ends it with SIGTERM, so that ServerService.OnStop runs.
using System.Diagnostics;

namespace System.ServiceProcess;

internal sealed class ServiceController(string name) : IDisposable
{
    private readonly string lockFile = Path.Combine(Path.GetTempPath(), name + ".lock");
    private static readonly string Program = typeof(ServiceController).Assembly.Location;

    public ServiceControllerStatus Status => Pid() switch
    {
        null => ServiceControllerStatus.Stopped,
        var pid => HandlesTerm(pid.Value) ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending,
    };

    public void Start()
    {
        // A lock file left by a process that ended without OnStop would keep the host from starting.
        if (Pid() is null) File.Delete(lockFile);
        using var host = Process.Start(new ProcessStartInfo("mono-service", $"-l:\"{lockFile}\" \"{Program}\" --service") { UseShellExecute = false })!;
        host.WaitForExit();
    }

    public void Stop()
    {
        if (Pid() is not { } pid) return;
        using var kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false })!;
        kill.WaitForExit();
    }

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        while (Status != desired)
        {
            if (watch.Elapsed > timeout) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(100);
        }
    }

    /// <summary>The id of the running service process that the lock file names, or null.</summary>
    private int? Pid()
    {
        try
        {
            var pid = int.Parse(File.ReadAllText(lockFile).Trim());
            return File.ReadAllText($"/proc/{pid}/cmdline").Contains(Path.GetFileName(Program)) ? pid : null;
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Whether the process catches SIGTERM (15), bit 14 of SigCgt in /proc/PID/status.</summary>
    private static bool HandlesTerm(int pid)
    {
        try
        {
            var caught = File.ReadAllLines($"/proc/{pid}/status").First(line => line.StartsWith("SigCgt:", StringComparison.Ordinal));
            return (Convert.ToUInt64(caught.Substring(7).Trim(), 16) & (1UL << 14)) != 0;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or FormatException) { return false; }
    }

    public void Dispose() { }
}
