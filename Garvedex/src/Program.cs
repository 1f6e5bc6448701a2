/*
 * Starts the application as a single instance per named mutex. A second launch sends its
 * command-line arguments to the running copy over a per-user named pipe and exits. The first
 * instance sets up logging and error reporting, then starts the WPF application with handlers that
 * log failures instead of crashing. Listen is the receiving side, which the running copy awaits in
 * a loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Threading;
using Zentanix.Diagnostics;
using Garvedex.Core;

namespace Garvedex;

public static class Program
{
    const string ReportsDsn = "https://YOUR_PUBLIC_KEY@reports.example/0";
    /// <summary>
    /// The user name in the pipe name, together with CurrentUserOnly, keeps each user's instances
    /// separate.
    /// </summary>
    static readonly string PipeName = "Garvedex-open-files-" + Environment.UserName;

    [STAThread]
    public static void Main(string[] args)
    {
        Log.Start(AppPaths.LogFile);
        // The first argument requests initial ownership. first is true only when this process
        // created the mutex, which makes it the running copy.
        Mutex once = new Mutex(true, "Garvedex-single-instance", out bool first);
        try
        {
            // The first instance started with --quit has no running copy to stop, so it exits at
            // once.
            if (first && args.Contains("--quit"))
                return;
            if (!first)
            {
                Forward(args);
                return;
            }
            // The callback reads the setting each time, so a change to the error-report consent
            // takes effect without a restart.
            ErrorReports.Start(ReportsDsn, "garvedex-windows@" + AppUpdates.Version,
                () => AppSettings.Current.SendErrorReports);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Log.Error("Fatal", e.ExceptionObject as Exception);
                ErrorReports.Flush();
            };
            // With explicit shutdown, closing every window does not end the process, so the app
            // keeps running until Shutdown is called.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown, ThemeMode = ThemeMode.System };
            Theme.Apply(app);
            app.Startup += (_, _) =>
            {
                try { new AppShell(app, args).Start(); }
                catch (Exception e)
                {
                    Log.Error("Could not start", e);
                    MessageBox.Show(L.T("Garvedex could not start: ", "Garvedex не смог запуститься: ") + e.Message,
                        "Garvedex", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Exit code 1 marks a failed start.
                    app.Shutdown(1);
                }
            };
            app.DispatcherUnhandledException += (_, e) =>
            {
                Log.Error("Unhandled", e.Exception);
                Toast.Show(L.T("Something went wrong", "Что-то пошло не так"), L.T("The details are in the log", "Подробности — в журнале"));
                // Marking the exception handled keeps the application running after a UI-thread
                // error.
                e.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log.Error("Unobserved", e.Exception);
                e.SetObserved();
            };
            app.Run();
            ErrorReports.Flush();
            // This keeps the mutex reachable until the application exits, so garbage collection
            // cannot release it while the app still runs.
            GC.KeepAlive(once);
            Environment.Exit(0);
        }
        finally
        {
            once?.Dispose();
        }
    }

    static void Forward(string[] args)
    {
        try
        {
            using NamedPipeClientStream pipe =
                new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The connection wait is capped at 2000 milliseconds. Failures are only logged, and
            // this process exits either way.
            pipe.Connect(2000);
            using StreamWriter w = new StreamWriter(pipe);
            // Arguments are sent newline-separated, and disposing the writer ends the stream,
            // which lets the reader's ReadToEndAsync finish.
            w.Write(string.Join('\n', args));
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Log.Error("Could not reach the running copy", e);
        }
    }

    public static async Task Listen(Action<string[]> handle)
    {
        while (true)
        {
            using NamedPipeServerStream server = new NamedPipeServerStream(PipeName, PipeDirection.In,
                1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync();
                using StreamReader r = new StreamReader(server);
                string text = await r.ReadToEndAsync();
                // An empty list is handed on too: a bare second launch still has to be answered.
                string[] paths = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Toast.Run(() => handle(paths));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                Log.Error("Lost the open-files listener", e);
                // After a pipe failure, the loop waits a second before building a new server,
                // instead of spinning on repeated errors.
                await Task.Delay(1000);
            }
        }
    }
}
