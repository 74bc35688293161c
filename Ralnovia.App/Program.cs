using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using Velopack;

namespace Ralnovia.App;

public static class Program
{
    // The version that was just installed, when this run is Velopack's relaunch after an in-place update.
    internal static string? UpdatedTo { get; private set; }

    // The running version, taken from the informational version with any SemVer build tail dropped.
    internal static string Version => ReadVersion();

    private static string ReadVersion()
    {
        string? informational = typeof(Program).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Without the attribute, the version reads "0.0.0".
        if (string.IsNullOrEmpty(informational))
            return "0.0.0";
        // For example, "1.4.0+abc123" becomes "1.4.0".
        int plus = informational.IndexOf('+');
        return plus < 0 ? informational : informational[..plus];
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // The local recognition workers are this same executable, launched as
        // ralnovia.exe --local-recognition-worker <pipe>.
        if (args is ["--local-recognition-worker", var pipeName])
            return Ralnovia.LocalRecognition.WorkerHost.Run(pipeName);

        // Worker launches return before this point, so they never run the Velopack hooks. Pending
        // updates are not applied at startup. Uninstalling removes the startup registration.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnRestarted(version => UpdatedTo = version.ToString())
            .OnBeforeUninstallFastCallback(_ => Ralnovia.Platform.StartupRegistration.Apply(false))
            .Run();

        // This needs at least one argument after --snapshot, and the runner gets everything after
        // the flag.
        if (args is ["--snapshot", _, ..])
            return Snapshot.SnapshotRunner.Run(args[1..]);

        var mode = Ralnovia.Core.LaunchMode.Parse(args);
        switch (mode.Verb)
        {
            case Ralnovia.Core.LaunchVerb.Version:
                // Attaching to the parent console lets the output reach the shell that launched
                // the process.
                Ralnovia.Platform.ParentConsole.Attach();
                Console.WriteLine($"ralnovia {Version} (Windows)");
                return 0;
            case Ralnovia.Core.LaunchVerb.Help:
                Ralnovia.Platform.ParentConsole.Attach();
                Console.WriteLine("ralnovia            run the resident app");
                Console.WriteLine("ralnovia --version  print the version");
                return 0;
            case Ralnovia.Core.LaunchVerb.Resident:
                return RunResident();
            case Ralnovia.Core.LaunchVerb.Settings:
                return RunResident(openSettings: true);
            default:
                Ralnovia.Platform.ParentConsole.Attach();
                // Distinct non-zero so scripts can tell "not ported yet" from "ran fine".
                Console.Error.WriteLine("ralnovia: this command is not available on Windows yet");
                return 2;
        }
    }

    private static int RunResident(bool openSettings = false)
    {
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        // The mutex is named per user SID in the Local namespace, giving one resident instance per
        // user session. The using keeps it held until Run returns.
        using var mutex = new Mutex(initiallyOwned: true, @"Local\ralnovia-" + sid, out bool createdNew);
        if (!createdNew)
            return 0;   // A second launch defers to the running instance rather than stacking two trays.

        // Closing the last window does not end the app; only an explicit Shutdown does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        using var host = new AppHost(app);
        host.Start();
        if (openSettings)
            app.Dispatcher.BeginInvoke(new Action(host.ShowSettings));
        return app.Run();
    }
}
