using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace BelroRen.Stubs.MobileHost;

/// <summary>
/// The screen's one UI thread: work posted to it runs on the thread that calls RunUntilSettled, and
/// the pages' async handlers count as started operations until they end.
/// </summary>
internal sealed class HostLoop : SynchronizationContext
{
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(200);
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
    private int operations;

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state) => d(state);

    public override SynchronizationContext CreateCopy() => this;

    public override void OperationStarted() => Interlocked.Increment(ref operations);

    public override void OperationCompleted()
    {
        Interlocked.Decrement(ref operations);
        Post(_ => { }, null);
    }

    /// <summary>
    /// Runs the posted work until none is queued, no handler is still running and nothing more has
    /// come for a short while.
    /// </summary>
    public void RunUntilSettled()
    {
        while (queue.TryTake(out var work, Volatile.Read(ref operations) > 0 ? Timeout.InfiniteTimeSpan : Quiet))
        {
            work.Callback(work.State);
        }
    }
}

internal sealed class HostDispatcherProvider(HostLoop loop) : IDispatcherProvider
{
    private readonly HostDispatcher dispatcher = new(loop);

    public IDispatcher? GetForCurrentThread() => dispatcher;

    private sealed class HostDispatcher(HostLoop loop) : IDispatcher
    {
        private readonly int loopThreadId = Environment.CurrentManagedThreadId;

        public bool IsDispatchRequired => Environment.CurrentManagedThreadId != loopThreadId;

        public bool Dispatch(Action action)
        {
            loop.Post(_ => action(), null);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
            return true;
        }

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("The host screen has no timers.");
    }
}
