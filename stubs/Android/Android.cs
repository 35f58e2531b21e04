// Stand-in for the Android host (Mono.Android), which this machine can't run: the types that MainActivity
// names, a main looper, and a launcher that starts the activity marked MainLauncher as Android does. The
// screen is text: each line read is one input, and the activity's screen is printed after it.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Android.Runtime { }
namespace Android.Views { }
namespace Android.Widget { }

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity
    {
        protected virtual void OnCreate(OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnStop()
        {
        }

        internal void PerformCreate(OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStop() => OnStop();

        /// <summary>
        /// One typed line, in place of a touch; what can't be done is written to output.
        /// </summary>
        internal virtual void DispatchInput(string line, TextWriter output)
        {
        }

        internal virtual void Draw(TextWriter output)
        {
        }
    }

    /// <summary>
    /// The main thread's looper: runs posted work one item at a time on its own thread, and counts
    /// the work posted or under way (async void methods report theirs), so the launcher can wait
    /// until the app is idle before it draws.
    /// </summary>
    public class Looper : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        int pending;

        public Looper()
        {
            Thread = new Thread(Loop) { IsBackground = true };
            Thread.Start();
        }

        public Thread Thread { get; }

        public Exception Crash { get; private set; }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // As on Android, an exception on the main thread ends the app.
                    Crash = e;
                    return;
                }
                Interlocked.Decrement(ref pending);
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref pending);
            queue.Add(() => d(state));
        }

        public override void OperationStarted() => Interlocked.Increment(ref pending);

        public override void OperationCompleted() => Interlocked.Decrement(ref pending);

        /// <summary>
        /// Runs action on the main thread, then waits until nothing is left to do or the app crashed.
        /// </summary>
        public void Run(Action action)
        {
            Post(_ => action(), null);
            while (Volatile.Read(ref pending) > 0 && Crash == null)
            {
                System.Threading.Thread.Sleep(10);
            }
        }

        public void Quit() => queue.CompleteAdding();
    }

    public static class Launcher
    {
        /// <summary>
        /// The app's data folder, where Xamarin.Forms keeps Application.Properties; CLOCKIN_FILES or a
        /// test may point it elsewhere.
        /// </summary>
        public static string FilesDir = Environment.GetEnvironmentVariable("CLOCKIN_FILES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClockInByArea");

        public static void Main() => Run(Console.In, Console.Out);

        /// <summary>
        /// Launches the main activity, then takes one input a line until quit or the end of input,
        /// printing the screen after each; quitting stops the activity, which saves the app's state.
        /// </summary>
        public static void Run(TextReader input, TextWriter output)
        {
            Directory.CreateDirectory(FilesDir);
            Type main = typeof(Launcher).Assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Activity activity = null;
            Looper looper = new Looper();
            looper.Run(() =>
            {
                activity = (Activity)Activator.CreateInstance(main);
                activity.PerformCreate(null);
            });
            for (string line = ""; line != null && line != "quit" && looper.Crash == null; line = input.ReadLine())
            {
                if (line != "")
                {
                    looper.Run(() => activity.DispatchInput(line, output));
                }
                looper.Run(() => activity.Draw(output));
            }
            if (looper.Crash != null)
            {
                output.WriteLine("FATAL EXCEPTION: " + looper.Crash);
            }
            else
            {
                looper.Run(activity.PerformStop);
            }
            looper.Quit();
        }
    }
}
