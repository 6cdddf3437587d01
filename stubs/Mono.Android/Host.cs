// Stand-in for the Android host's process: the app's data folder, the main (UI) thread, what the screen shows and the dialogs it asks.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
    public static class Host
    {
        static string dataDirectory;

        /// <summary>The app's data folder: the setting VALROVAN_DATA, else valrovan-data in the working folder.</summary>
        public static string DataDirectory
        {
            get => dataDirectory ??= Path.GetFullPath(Environment.GetEnvironmentVariable("VALROVAN_DATA") ?? "valrovan-data");
            set => dataDirectory = Path.GetFullPath(value);
        }

        /// <summary>The app's assets folder (src/Droid/Assets, copied beside the built app).</summary>
        public static string AssetsDirectory => Path.Combine(AppContext.BaseDirectory, "Assets");

        /// <summary>Raised with every line the screen shows.</summary>
        public static event Action<string> Printed;

        public static void Print(string line)
        {
            Console.WriteLine(line);
            Printed?.Invoke(line);
        }

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread mainThread;

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        public static void Post(Action action) => queue.Add(action);

        public static void PostDelayed(Action action, TimeSpan delay)
        {
            Timer timer = null;
            timer = new Timer(_ => { timer.Dispose(); Post(action); }, null, delay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Runs the main thread's queue on the calling thread until Quit.</summary>
        public static void RunMainLoop()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Print("Unhandled exception on the main thread: " + e); }
            }
        }

        /// <summary>Starts the main thread in the background, for a caller that has its own thread.</summary>
        public static void StartMainLoop()
        {
            if (mainThread != null) return;
            var started = new ManualResetEventSlim();
            new Thread(() => { Post(started.Set); RunMainLoop(); }) { IsBackground = true, Name = "main" }.Start();
            started.Wait();
        }

        public static void Quit() => queue.CompleteAdding();

        /// <summary>Runs a function on the main thread and waits for the task it returns.</summary>
        public static Task<T> RunOnMainThread<T>(Func<Task<T>> function)
        {
            var done = new TaskCompletionSource<T>();
            Post(async () =>
            {
                try { done.SetResult(await function()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        public static Task RunOnMainThread(Action action) => RunOnMainThread<bool>(() => { action(); return Task.FromResult(true); });

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) d(state);
                else RunOnMainThread(() => d(state)).Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        static readonly ConcurrentQueue<string> answers = new ConcurrentQueue<string>();

        /// <summary>Queues the answer to the next dialog; a dialog with none queued is cancelled.</summary>
        public static void QueueAnswer(string answer) => answers.Enqueue(answer);

        /// <summary>Shows a dialog (alert, action sheet, prompt) and answers it from the queue: null is cancel.</summary>
        public static string Ask(string kind, string title, string message, params string[] choices)
        {
            Print($"[{kind}] {title}: {message}" + (choices.Length > 0 ? " {" + string.Join(" | ", choices) + "}" : ""));
            var answer = answers.TryDequeue(out var a) ? a : null;
            Print($"[{kind}] answer: {answer ?? "(cancel)"}");
            return answer;
        }
    }
}
