/*
 * Runs the application as one instance per user session, optionally moving its data folder to a
 * path given on the command line, and hands all real work to an AppHost created in OnStartup and
 * disposed in OnExit. Restart only sets a flag and shuts down. OnExit then releases the mutex
 * before relaunching, so the new process can take the single-instance name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Meldevio.Infrastructure;

namespace Meldevio;

public partial class App : Application
{
    private readonly Action? _restartLauncher;
    private Mutex? _mutex;
    private AppHost? _host;
    private bool _restart;
    private bool _ownsMutex;

    public App()
    {
    }

    /// <summary>
    /// A supplied launcher replaces the default relaunch of the executable in OnExit.
    /// </summary>
    public App(Action restartLauncher) => _restartLauncher = restartLauncher;

    public void Restart()
    {
        // The flag must be set before Shutdown because OnExit reads it to decide whether to
        // relaunch.
        _restart = true;
        Shutdown();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // With arguments "--data-directory X", dataIndex is 0 and the folder comes from index 1. A
        // trailing flag with no value, or a path that cannot be created, exits with code 1.
        int dataIndex = Array.IndexOf(e.Args, "--data-directory");
        if (dataIndex >= 0)
        {
            if (dataIndex + 1 >= e.Args.Length) { Shutdown(1); return; }
            try
            {
                string folder = Path.GetFullPath(e.Args[dataIndex + 1]);
                Directory.CreateDirectory(folder);
                // Set before the host is built so later code, and the relaunch in OnExit, can read
                // the chosen folder.
                AppContext.SetData("NILO.DataFolder", folder);
            }
            catch { Shutdown(1); return; }
        }
        // The Local\ prefix scopes the name to the current session. A second instance gets first
        // == false and exits without creating a host.
        _mutex = new Mutex(true, @"Local\Meldevio.SingleInstance", out bool first);
        if (!first) { Shutdown(); return; }
        // OnExit also runs after the early Shutdown paths, so only a mutex this process acquired
        // is released.
        _ownsMutex = true;
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Write("Unhandled UI exception.", args.Exception);
            // Marking the exception handled after logging keeps the process alive.
            args.Handled = true;
        };
        _host = new AppHost();
        _host.Start();
        Log.Write("NILO started.");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _host?.Dispose();
        if (_ownsMutex)
        {
            _mutex?.ReleaseMutex();
            _ownsMutex = false;
        }
        _mutex?.Dispose();
        Log.Write("NILO shutdown complete.");
        base.OnExit(e);
        // A relaunch happens only after Restart and when LaunchTarget.Executable yields a string.
        // A failed relaunch is logged and the exit still completes.
        if (_restart && LaunchTarget.Executable is string executable)
        {
            try
            {
                if (_restartLauncher is not null) _restartLauncher();
                else
                {
                    var start = new ProcessStartInfo(executable) { UseShellExecute = true };
                    if (AppContext.GetData("NILO.DataFolder") is string data)
                    {
                        start.ArgumentList.Add("--data-directory");
                        start.ArgumentList.Add(data);
                    }
                    Process.Start(start);
                }
            }
            catch (Exception ex) { Log.Write("Application restart failed.", ex); }
        }
    }
}
