namespace Obririx.Net;

using System;
using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// One thread for work that its caller cannot afford to have on its clock — recording a replay, after every copy taken from the loop — and, on every drain, the equally unaffordable ending that work owes at the other end.
/// </summary>
/// <remarks>
/// Work carries an error continuation that runs back where <see cref="Drain"/> runs: an ending is what a replay's very last bytes are, and one thrown away on a worker thread leaves a truncated file no reader can open.
/// </remarks>
public sealed class OffTick : IDisposable {

    private readonly BlockingCollection<(Func<Action> Work, Func<Exception, Action> Error)> _jobs = new();
    private readonly ConcurrentQueue<Action> _done = new();
    private readonly Thread _thread;
    private int _pending;

    public OffTick(string threadName = "obririx-offtick") {
        _thread = new Thread(Run) { IsBackground = true, Name = threadName };
        _thread.Start();
    }

    /// <summary>How many jobs are queued or running — what a test waits for, and what a caller's "recording is still running" notice is shown from.</summary>
    public int Pending => Volatile.Read(ref _pending);

    /// <summary>
    /// Queue <paramref name="work"/>, which returns the thunk to run once back on the draining thread — the reply, a notice, whatever the work produced — or throws, in which case <paramref name="onError"/> runs in its place.
    /// Both run inside <see cref="Drain"/>, so a thunk may touch anything the draining thread owns.
    /// </summary>
    public void Post(Func<Action> work, Func<Exception, Action> onError) {
        // Counted before queuing, so Pending never reads zero while a job waits.
        Interlocked.Increment(ref _pending);
        _jobs.Add((work, onError));
    }

    /// <summary>Run the thunks of every job that has finished. Cheap, and a no-op with nothing pending.</summary>
    public void Drain() {
        while (_done.TryDequeue(out Action? done)) {
            // Decremented before the thunk runs, so a thunk reading Pending does not count its own
            // job.
            Interlocked.Decrement(ref _pending);
            done();
        }
    }

    private void Run() {
        // GetConsumingEnumerable ends when the collection is completed — which Dispose does before joining, so closing out a replay cannot leave the thread parked forever on an empty queue.
        foreach (var (work, error) in _jobs.GetConsumingEnumerable()) {
            Action done;
            try { done = work(); }
            catch (Exception failure) { done = error(failure); }
            // Queued rather than run here, so every thunk runs on the draining thread.
            _done.Enqueue(done);
        }
    }

    public void Dispose() {
        // After this, Post throws, since BlockingCollection refuses additions once adding is
        // complete.
        _jobs.CompleteAdding();
        // bounded, so a host leaving the game is not held behind work it chose to abandon
        _thread.Join(TimeSpan.FromSeconds(5));
    }
}
