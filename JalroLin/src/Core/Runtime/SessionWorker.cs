using System;
using System.Collections.Concurrent;
using System.Threading;

namespace JalroLin.Core.Runtime
{
    /// <summary>
    /// The serialization seam behind PersistentSession: one named worker thread executing
    /// posted actions in order. <see cref="Abandon"/> moves the remaining queue (and all future
    /// work) onto a fresh thread with the same name and apartment, leaving the old one
    /// running to completion of whatever it is stuck in.
    /// </summary>
    public sealed class SessionWorker : IDisposable
    {
        private readonly string _name;
        private readonly bool _sta;
        private readonly object _gate = new object();
        private readonly System.Collections.Generic.HashSet<Thread> _abandoned = new System.Collections.Generic.HashSet<Thread>();
        private BlockingCollection<Action> _queue;
        private Thread _thread;
        private bool _disposed;

        public SessionWorker(string name, bool sta = true)
        {
            _name = name;
            _sta = sta;
            StartLocked();
        }

        public Thread WorkerThread => Volatile.Read(ref _thread);

        /// <summary>True for the current worker OS thread.</summary>
        public bool OnCurrentThread => ReferenceEquals(Thread.CurrentThread, Volatile.Read(ref _thread));

        /// <summary>True when the caller is an abandoned worker that has woken up after a timeout.</summary>
        public bool OnAbandonedThread { get { lock (_gate) return _abandoned.Contains(Thread.CurrentThread); } }

        public void Post(Action work)
        {

            lock (_gate)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("SessionWorker");
                }
                _queue.Add(work);
            }
        }

        /// <summary>
        /// Give up on the current worker (it stays alive, finishing whatever call it is stuck
        /// in) and start fresh. Work posted after this runs on the new thread.
        /// </summary>
        public void Abandon()
        {
            lock (_gate)
            {
                if (_disposed) return;
                var old = _queue;
                // The old thread is recorded before being replaced, so OnAbandonedThread is true
                // for it when it wakes.
                _abandoned.Add(_thread);
                StartLocked();
                // Completing the old queue makes the old thread leave its loop once its current
                // item returns. Items still queued move to the new thread in their original order.
                old.CompleteAdding();
                while (old.TryTake(out var pending))
                {
                    _queue.Add(pending);
                }
            }
        }

        private void StartLocked()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var work in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        // Exceptions are caught for each item, so one failing item does not end
                        // the worker thread.
                        work();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("[torvenex session] work item failed: " + e.Message);
                    }
                }
                // Once the old thread has finished, it is no longer reported as abandoned.
                lock (_gate) { _abandoned.Remove(Thread.CurrentThread); }
            })
            {
                // A background thread, so a stuck COM call cannot keep the process alive at exit.
                IsBackground = true,
                Name = _name
            };
            if (_sta && OperatingSystem.IsWindows())
            {
                thread.SetApartmentState(ApartmentState.STA);
            }
            _queue = queue;
            Volatile.Write(ref _thread, thread);
            thread.Start();
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _queue.CompleteAdding();
            }
        }
    }
}
