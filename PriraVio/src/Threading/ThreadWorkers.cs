/*
 * Runs a pool of worker tasks that drain two shared queues. The tasks queue is emptied first on
 * every pass, and background_tasks gives each worker one item at a time within the optional
 * background_workers limit. Run starts workers through a TaskFactory tied to a cancellation token,
 * and Threads_in_progress counts live workers under a lock on this instance. Kill clears Alive so
 * the loops end at their next check, and cancels the token. An exception thrown inside a worker
 * ends that worker and is passed to the static Handle_error callback.
 */
using System.Diagnostics;
using System.Globalization;

namespace PriraVio.Threading;

public class ThreadWorkers
{
    public static string culture_set = "en-GB";
    public bool Alive { get; protected set; }

    public static bool auto_set_culture;

    public static Exception? exception;
    public static int Main_thread;

    public ThreadActionTasks tasks;
    public ThreadActionTasks background_tasks;

    public TaskFactory Factory { get; private set; }
    public int Threads_in_use { get; private set; }
    public int Threads_in_progress { get; protected set; }

    public int background_workers = -1;

    private CancellationTokenSource? cancelation_token;

    public bool power_saving;

    public ThreadWorkers(int thread_count = -1)
    {
        // This is stored in a static field, so the last instance constructed decides what
        // IsMainThread reports.
        Main_thread = Thread.CurrentThread.ManagedThreadId;

        tasks = new ThreadActionTasks(this);
        background_tasks = new ThreadActionTasks(this);

        // -1 uses one thread per core but one; 0 leaves the pool not Alive, so Run does nothing.
        Threads_in_use = thread_count == -1 ? Environment.ProcessorCount - 1 : thread_count;

        if (thread_count == 0)
            return;

        Alive = true;

        cancelation_token = new CancellationTokenSource();
        Factory = new TaskFactory(cancelation_token.Token);
    }

    public static bool IsMainThread() => Main_thread == Thread.CurrentThread.ManagedThreadId;

    public void SetThreads(int amount)
    {
        if (amount <= 0) amount = 1;
        Threads_in_use = amount;
    }

    public void Run(int threads = -1)
    {
        if (!Alive) return;

        int start_amount = threads == -1 ? Threads_in_use : threads;

        // With Threads_in_use at 7, 3 workers running and threads left at -1, amount is 7 - 3 + 7
        // = 11.
        int amount = start_amount - Threads_in_progress + Threads_in_use;
        if (amount <= 0) return;

        lock (this)
            Threads_in_progress += amount;

        for(int i = 0; i < amount; i++) 
            Factory.StartNew(WorkerTask);
    }

    protected virtual void WorkerTask()
    {
        if(auto_set_culture)
            SetDefaultCulture();

        Stopwatch stopwatch = new Stopwatch();

        try
        {
            while (Alive)
            {
                while (!tasks.Empty)
                    tasks.PerformAction();

                if(!background_tasks.Empty)
                    if(background_workers == -1 || background_workers > background_tasks.alive.Value)
                    {
                        background_tasks.PerformAction();
                        // Goes back to the top so the main queue is checked again before the next
                        // background task is taken.
                        continue;
                    }

                if (tasks.Empty)
                {
                    // In power-saving mode, while more workers run than Threads_in_use, idle
                    // workers sleep 1 ms and keep polling rather than exiting.
                    if (power_saving && Threads_in_use < Threads_in_progress)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    if (!stopwatch.IsRunning)
                        stopwatch.Start();

                    // ElapsedMilliseconds is never negative, so a worker that reaches this point
                    // exits on its first idle pass.
                    if (stopwatch.ElapsedMilliseconds >= 0)
                    {
                        lock (this)
                            Threads_in_progress--;
                        stopwatch.Stop();
                        return;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // The count is lowered here too, so a failed worker is no longer counted as live.
            lock (this)
                Threads_in_progress--;
            Handle_error?.Invoke(e);
        }
    }

    public virtual void Kill()
    {
        Alive = false;
        if (Factory is null) return;
        cancelation_token!.Cancel();
        Factory = null!;
    }

    public static void SetDefaultCulture()
    {
        CultureInfo ci = new(culture_set);
        Thread.CurrentThread.CurrentCulture = ci;
        Thread.CurrentThread.CurrentUICulture = ci;
    }

    public static Action<Exception>? Handle_error;
}
