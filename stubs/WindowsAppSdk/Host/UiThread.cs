// Stand-in for the WinUI 3 UI thread and its DispatcherQueue: one thread that runs queued work in
// order, with delayed work and timers, exposed to MAUI as its IDispatcher and to async code as the
// thread's SynchronizationContext (so await continuations come back to it).
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace WindowsAppSdk.Host
{
    public sealed class UiThread : IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> _queue = new();
        readonly Thread _thread;

        public static UiThread Current { get; private set; }

        UiThread(Thread thread)
        {
            _thread = thread;
        }

        /// <summary>Makes the calling thread the UI thread; work runs once <see cref="Run"/> is called.</summary>
        internal static UiThread StartOnCurrentThread()
        {
            var ui = new UiThread(Thread.CurrentThread);
            Current = ui;
            WindowManager.Current.Reset();
            TextScreen.Current.Reset();
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(ui));
            DispatcherProvider.SetCurrent(ui);
            // Essentials on plain .NET has no main thread or app data folder of its own; these are
            // the hooks it keeps for a platform that brings them.
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { (Func<bool>)(() => !ui.IsDispatchRequired), (Action<Action>)(a => ui.Dispatch(a)) });
            typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new HostFileSystem() });
            return ui;
        }

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        public bool Dispatch(Action action)
        {
            if (_queue.IsAddingCompleted)
                return false;
            try
            {
                _queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            if (_queue.IsAddingCompleted)
                return false;
            Timer timer = null;
            timer = new Timer(_ =>
            {
                timer.Dispose();
                Dispatch(action);
            });
            timer.Change(delay, Timeout.InfiniteTimeSpan);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer(this);

        IDispatcher IDispatcherProvider.GetForCurrentThread() => IsDispatchRequired ? null : this;

        /// <summary>Runs queued work on the calling thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (!IsDispatchRequired)
                return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!Dispatch(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            }))
                throw new InvalidOperationException("The application has exited.");
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        /// <summary>The message loop: runs until <see cref="Stop"/>.</summary>
        internal void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // An exception thrown by queued work is only written to the error output, and
                    // the loop goes on to the next item. On WinUI, an exception left unhandled on
                    // the UI thread raises Application.UnhandledException and ends the process
                    // unless a handler marks it handled.
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                }
            }
        }

        internal void Stop() => _queue.CompleteAdding();

        sealed class UiSynchronizationContext : SynchronizationContext
        {
            readonly UiThread _ui;

            public UiSynchronizationContext(UiThread ui)
            {
                _ui = ui;
            }

            public override void Post(SendOrPostCallback d, object state) => _ui.Dispatch(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => _ui.Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        sealed class UiTimer : IDispatcherTimer
        {
            readonly UiThread _ui;
            Timer _timer;

            public UiTimer(UiThread ui)
            {
                _ui = ui;
            }

            public TimeSpan Interval { get; set; }

            public bool IsRepeating { get; set; } = true;

            public bool IsRunning => _timer != null;

            public event EventHandler Tick;

            public void Start()
            {
                if (_timer != null)
                    return;
                _timer = new Timer(_ => _ui.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                _timer?.Dispose();
                _timer = null;
            }

            void OnTick()
            {
                if (_timer == null)
                    return;
                if (!IsRepeating)
                    Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
