// Stand-in for the service's observables (Google.Play.Games.Observables): a proto value that is
// changed on a copy and published to every subscriber, and a plain value that can be waited on.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    public interface IMutableProtoObservableTestInterface<T>
    {
        /// <summary>
        /// True once the newest value has been taken by every subscriber, and by at least one, and
        /// each has asked for the next one; false when that takes longer than the timeout.
        /// </summary>
        Task<bool> WaitUntilIdleAsync(TimeSpan? timeout = null);
    }

    public class MutableProtoObservable<T> : IMutableProtoObservableTestInterface<T> where T : class, IMessage<T>
    {
        private readonly object _mutex = new();
        private readonly List<Subscriber> _subscribers = [];
        private T _value;
        private long _version;
        private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public MutableProtoObservable(T initialValue)
        {
            _value = initialValue;
        }

        public void Commit(T value)
        {
            lock (_mutex) Publish(value);
        }

        /// <summary>
        /// Runs the mutation on a copy of the value, and publishes the copy when it returns true.
        /// </summary>
        public void Mutate(Func<T, bool> mutation)
        {
            lock (_mutex)
            {
                var copy = _value.Clone();
                if (mutation(copy)) Publish(copy);
            }
        }

        private void Publish(T value)
        {
            _value = value;
            _version++;
            var changed = _changed;
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            changed.SetResult();
        }

        /// <summary>
        /// Yields (previous, current) for the current value and then each published one.
        /// </summary>
        public async IAsyncEnumerable<(T? Previous, T Current)> AllChangesAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var subscriber = new Subscriber();
            lock (_mutex) _subscribers.Add(subscriber);
            try
            {
                T? previous = null;
                while (true)
                {
                    T? current = null;
                    Task changed;
                    lock (_mutex)
                    {
                        changed = _changed.Task;
                        subscriber.Waiting = subscriber.Version == _version;
                        if (!subscriber.Waiting)
                        {
                            subscriber.Version = _version;
                            current = _value;
                        }
                    }

                    if (current == null)
                    {
                        await changed.WaitAsync(cancellationToken);
                        continue;
                    }

                    yield return (previous, current);
                    previous = current;
                }
            }
            finally
            {
                lock (_mutex) _subscribers.Remove(subscriber);
            }
        }

        /// <summary>
        /// Yields the selected part of the current value and then of each value where it changed.
        /// </summary>
        public async IAsyncEnumerable<TOut> AllChangesOfAsync<TOut>(Func<T, TOut> selector,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var first = true;
            TOut last = default!;
            await foreach (var (_, current) in AllChangesAsync(cancellationToken))
            {
                var selected = selector(current);
                if (!first && Equals(selected, last)) continue;
                first = false;
                last = selected;
                yield return selected;
            }
        }

        public async Task<bool> WaitUntilIdleAsync(TimeSpan? timeout = null)
        {
            var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
            while (DateTime.UtcNow < deadline)
            {
                lock (_mutex)
                {
                    if (_subscribers.Count > 0 && _subscribers.TrueForAll(s => s.Waiting && s.Version == _version)) return true;
                }

                await Task.Delay(10);
            }

            return false;
        }

        private sealed class Subscriber
        {
            public long Version = -1;
            public bool Waiting;
        }
    }

    /// <summary>
    /// A value that the owner sets and others wait on.
    /// </summary>
    public class Observable<T>(T initialValue)
    {
        private readonly object _mutex = new();
        private T _value = initialValue;
        private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public T Value
        {
            get
            {
                lock (_mutex) return _value;
            }
            set
            {
                TaskCompletionSource changed;
                lock (_mutex)
                {
                    _value = value;
                    changed = _changed;
                    _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                changed.SetResult();
            }
        }

        /// <summary>
        /// Returns the first value, current or later, that meets the predicate.
        /// </summary>
        public async Task<T> WaitUntil(Func<T, bool> predicate, CancellationToken cancellationToken)
        {
            while (true)
            {
                T value;
                Task changed;
                lock (_mutex)
                {
                    value = _value;
                    changed = _changed.Task;
                }

                if (predicate(value)) return value;
                await changed.WaitAsync(cancellationToken);
            }
        }
    }
}
