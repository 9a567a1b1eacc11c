// Stand-in for Eto (Rhino's UI toolkit): plain objects, nothing is drawn on a screen.
// Eto.Forms application: one UI queue that the host pumps with RunIteration, and the timers it fires.
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Eto.Forms;

/// <summary>
/// The thread that creates the application is the UI thread; it gets a SynchronizationContext that
/// posts to the UI queue. Queued work runs only when the host calls RunIteration.
/// </summary>
public class Application
{
    readonly Queue<Action> _queue = new();
    readonly int _uiThread;
    readonly SynchronizationContext _context;

    public Application()
    {
        _uiThread = Environment.CurrentManagedThreadId;
        _context = new UiContext(this);
        SynchronizationContext.SetSynchronizationContext(_context);
        Instance = this;
    }

    public static Application Instance { get; private set; } = null!;

    /// <summary>Every url handed to Open, in order.</summary>
    public List<string> OpenedUrls { get; } = [];

    public void Open(string url)
    {
        lock (OpenedUrls) OpenedUrls.Add(url);
    }

    /// <summary>Runs the action later on the UI queue.</summary>
    public void AsyncInvoke(Action action)
    {
        lock (_queue) _queue.Enqueue(action);
    }

    /// <summary>
    /// Runs the action now on the UI thread; from another thread, queues it and waits until the host
    /// has pumped it. Its exception goes to the caller.
    /// </summary>
    public void Invoke(Action action)
    {
        if (Environment.CurrentManagedThreadId == _uiThread)
        {
            action();
            return;
        }
        using var done = new ManualResetEventSlim();
        ExceptionDispatchInfo? failure = null;
        AsyncInvoke(() =>
        {
            try { action(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>
    /// Runs everything queued so far, and whatever that queues; then raises Elapsed on each started
    /// timer whose interval has passed, and runs what those queue. An exception from queued work
    /// comes out of here; the rest of the queue waits for the next call.
    /// </summary>
    public void RunIteration()
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_context);
        try
        {
            Drain();
            foreach (var timer in UITimer.Due()) timer.Fire();
            Drain();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    void Drain()
    {
        while (true)
        {
            Action next;
            lock (_queue)
            {
                if (_queue.Count == 0) return;
                next = _queue.Dequeue();
            }
            next();
        }
    }

    sealed class UiContext(Application app) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => app.AsyncInvoke(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => app.Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>Fires on the UI queue: Application.RunIteration raises Elapsed once its Interval (seconds) has passed.</summary>
public class UITimer
{
    static readonly List<UITimer> s_started = [];
    long _last;

    public UITimer() { }

    public double Interval { get; set; } = 1;
    public event EventHandler<EventArgs>? Elapsed;

    public void Start()
    {
        lock (s_started)
        {
            _last = Stopwatch.GetTimestamp();
            if (!s_started.Contains(this)) s_started.Add(this);
        }
    }

    public void Stop()
    {
        lock (s_started) s_started.Remove(this);
    }

    internal static List<UITimer> Due()
    {
        lock (s_started)
            return s_started.Where(t => Stopwatch.GetElapsedTime(t._last).TotalSeconds >= t.Interval).ToList();
    }

    internal void Fire()
    {
        lock (s_started)
        {
            if (!s_started.Contains(this)) return; // stopped by an earlier timer in the same round
            _last = Stopwatch.GetTimestamp();
        }
        Elapsed?.Invoke(this, EventArgs.Empty);
    }
}
