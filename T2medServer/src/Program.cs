/*
 * Starts in one of two modes. With --service it is run by the service control manager and drives
 * ServerHost on a background task until it is stopped. Without that flag it makes sure it runs as
 * an administrator, relaunching itself elevated if needed. It then shows the setup window at most
 * once per machine, guarded by a global mutex.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Principal;

namespace T2medServer;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            // Started by the SCM, not by a person. It neither elevates nor
            // spawns a second copy of itself.
            ServiceBase.Run(new ServerService());
            return;
        }
        using (var identity = WindowsIdentity.GetCurrent())
        {
            // A non-admin copy starts an elevated copy through the shell's "runas" verb and then
            // exits; the original arguments are not passed on.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
                    {
                        Verb = "runas",
                        UseShellExecute = true
                    });
                }
                catch (Win32Exception) { }
                return;
            }
            // The Global\ prefix makes the mutex visible across sessions, so a second setup copy
            // in any session exits at once; disposing the mutex releases it.
            using (var mutex = new Mutex(true, @"Global\MiveniaT2medSetup", out var first))
            {
                if (!first) return;
                ApplicationConfiguration.Initialize();
                Application.Run(new SetupWindow());
            }
        }
    }

    private sealed class ServerService : ServiceBase
    {
        private CancellationTokenSource? stopping;
        private Task? running;

        public ServerService()
        {
            ServiceName = ServerConfiguration.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            ServerLog.Write("Windows-Dienstprozess gestartet");
            stopping = new CancellationTokenSource();
            var token = stopping.Token;
            // OnStart must return promptly, so the host loop runs on the thread pool.
            running = Task.Run(async () =>
            {
                try { await new ServerHost().RunAsync(token); }
                catch (Exception exception) when (!token.IsCancellationRequested)
                {
                    ServerLog.Error("Dienst ausgefallen: " + exception.GetType().Name + ": " + exception.Message);
                    try { EventLog.WriteEntry("Der T2med-Serverdienst ist ausgefallen (" + exception.GetType().Name + ")."); }
                    finally { Environment.Exit(1); }
                }
            });
        }

        protected override void OnStop()
        {
            ServerLog.Write("Windows-Dienstprozess wird beendet");
            stopping?.Cancel();
            // Stopping blocks until the loop ends. Its cancellation surfaces as an
            // OperationCanceledException from Task.Delay, and the token source is disposed only
            // after the loop is done with it.
            try { running?.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { }
            stopping?.Dispose();
        }
    }
}
