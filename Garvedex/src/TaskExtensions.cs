using System.Windows;

// A task that is fired and ignored would swallow its exception. Forgetting a task still has to
// say what went wrong.
namespace Garvedex;

public static class TaskExtensions
{
    /// <summary>
    /// Only faulted tasks reach the handler. A quiet failure logs just the inner exception's type
    /// name and shows no toast.
    /// </summary>
    public static void Forget(this Task task, bool quiet = false) =>
        task.ContinueWith(t =>
        {
            if (quiet) Log.Info("A background task failed: " + t.Exception?.InnerException?.GetType().Name);
            else Log.Error("A task failed", t.Exception);
            // The continuation runs on the thread pool, so the toast goes through the dispatcher.
            // When no Application exists, nothing is shown.
            if (!quiet) Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                Toast.Show(L.T("Something went wrong", "Что-то пошло не так"), L.T("The details are in the log", "Подробности — в журнале"))));
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}
