// Stand-in for the service's shared utilities (Google.Hpe.Utils): guards, locks, atomics,
// background operations and file reads, with only the members src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    public static class Require
    {
        public static T NotNull<T>(T? value) where T : class =>
            value ?? throw new ArgumentNullException(typeof(T).Name);
    }

    public static class Check
    {
        public static T NotNull<T>(T? value, string message) where T : class =>
            value ?? throw new InvalidOperationException(message);
    }

    /// <summary>
    /// A re-entrant lock on an object, released when the result is disposed.
    /// </summary>
    public static class Lock
    {
        public static IDisposable On(object lockObject)
        {
            Monitor.Enter(lockObject);
            return new Releaser(lockObject);
        }

        private sealed class Releaser(object lockObject) : IDisposable
        {
            public void Dispose() => Monitor.Exit(lockObject);
        }
    }

    /// <summary>
    /// A mutable struct: keep it in a field and call it in place.
    /// </summary>
    public struct AtomicBoolean
    {
        private int _value;

        public bool Value
        {
            get => Volatile.Read(ref _value) != 0;
            set => Volatile.Write(ref _value, value ? 1 : 0);
        }

        public bool CompareAndSet(bool expected, bool update) =>
            Interlocked.CompareExchange(ref _value, update ? 1 : 0, expected ? 1 : 0) == (expected ? 1 : 0);
    }

    /// <summary>
    /// Fire-and-forget work that the host can still wait for before it exits.
    /// </summary>
    public static class BackgroundOperations
    {
        private static readonly List<Task> _tasks = [];

        public static void Add(Task task)
        {
            lock (_tasks) _tasks.Add(task);
        }

        public static Task WhenAllAsync()
        {
            lock (_tasks) return Task.WhenAll(_tasks.ToArray());
        }
    }

    public static class FileUtil
    {
        public static byte[] ReadAllBytesWithoutLocking(string path)
        {
            using var stream = OpenShared(path);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        public static string ReadAllTextWithoutLocking(string path)
        {
            using var reader = new StreamReader(OpenShared(path));
            return reader.ReadToEnd();
        }

        private static FileStream OpenShared(string path) =>
            new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    public static class TaskExtensions
    {
        public static bool TryGetCompletedResult<T>(this Task<T>? task, out T result)
        {
            var completed = task is { IsCompletedSuccessfully: true };
            result = completed ? task!.Result : default!;
            return completed;
        }
    }
}
