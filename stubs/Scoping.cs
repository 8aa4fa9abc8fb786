// Stand-in for the service's module and scope framework (Google.Hpe.Scoping). A scope becomes
// active once, with a value, or fails; it ends once, ending the scopes made from it first. Work
// registered with WhenActive runs once the module and the given scope are active, with a token
// cancelled when either ends. The host activates and ends modules and its own scopes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping.ScopeHost;

namespace Google.Hpe.Scoping.BssStages
{
    /// <summary>
    /// The service stage in which a module runs.
    /// </summary>
    public sealed class Runnable
    {
    }
}

namespace Google.Hpe.Scoping
{
    public abstract class Scope
    {
        private readonly CancellationTokenSource _ended = new();
        private readonly List<Scope> _children = [];

        // Work made from this scope waits on _activatedForWork, whose continuations run inline, so
        // it has started by the time anyone waiting on Activated goes on.
        private readonly TaskCompletionSource _activatedForWork = new();

        protected TaskCompletionSource Activated { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsInvalidated => _ended.IsCancellationRequested;
        public CancellationToken InvalidationToken => _ended.Token;

        /// <summary>
        /// Throws when the scope failed to activate, or was cancelled when it ended first.
        /// </summary>
        public Task WaitForActivationAsync() => Activated.Task;

        internal Task WaitForActivationOfWorkAsync() => _activatedForWork.Task;

        protected bool SetActivated()
        {
            if (!_activatedForWork.TrySetResult()) return false;
            Activated.TrySetResult();
            return true;
        }

        internal void Fail(Exception e)
        {
            _activatedForWork.TrySetException(e);
            Activated.TrySetException(e);
        }

        internal void AddChild(Scope child)
        {
            lock (_children)
            {
                if (!IsInvalidated)
                {
                    _children.Add(child);
                    return;
                }
            }

            _ = child.EndAsync();
        }

        public async Task EndAsync()
        {
            Scope[] children;
            lock (_children)
            {
                if (IsInvalidated) return;
                _ended.Cancel();
                children = _children.ToArray();
                _children.Clear();
            }

            _activatedForWork.TrySetCanceled();
            Activated.TrySetCanceled();
            foreach (var child in children)
            {
                await child.EndAsync();
            }

            await OnEndedAsync();
        }

        protected virtual Task OnEndedAsync() => Task.CompletedTask;
    }

    public sealed class Scoped<T> : Scope
    {
        private T? _value;
        private bool _disposeOnInvalidated;

        public static Scoped<T> Invalidated { get; } = CreateInvalidated();

        // Readable by the work that this scope's activation starts, before Activated is set.
        public T Value => WaitForActivationOfWorkAsync().IsCompletedSuccessfully
            ? _value!
            : throw new InvalidOperationException("Scope is not active");

        public void Activate(T value)
        {
            _value = value;
            if (!SetActivated() && _disposeOnInvalidated)
            {
                // Ended while its value was being made: nothing else will dispose it.
                _ = DisposeValueAsync();
            }
        }

        public Scoped<T> DisposeOnInvalidated()
        {
            _disposeOnInvalidated = true;
            return this;
        }

        protected override Task OnEndedAsync() =>
            _disposeOnInvalidated && Activated.Task.IsCompletedSuccessfully ? DisposeValueAsync() : Task.CompletedTask;

        private async Task DisposeValueAsync()
        {
            switch (_value)
            {
                case IAsyncDisposable asyncDisposable:
                    await asyncDisposable.DisposeAsync();
                    break;
                case IDisposable disposable:
                    disposable.Dispose();
                    break;
            }
        }

        private static Scoped<T> CreateInvalidated()
        {
            var scope = new Scoped<T>();
            _ = scope.EndAsync();
            return scope;
        }
    }

    /// <summary>
    /// The awaitable handle of work registered with AsyncCall.
    /// </summary>
    public sealed class BuiltScope(Task task)
    {
        public TaskAwaiter GetAwaiter() => task.GetAwaiter();
    }

    public sealed class ScopeBuilder<T>
    {
        private readonly Scope[] _parents;
        private readonly Scoped<T> _source;

        internal ScopeBuilder(Scope module, Scoped<T> source)
        {
            _parents = new[] { module, source }.Distinct().ToArray();
            _source = source;
        }

        /// <summary>
        /// Ending the module or the scope cancels the call and waits for it to stop.
        /// </summary>
        public BuiltScope AsyncCall(Func<CancellationToken, Task> call)
        {
            var callScope = AddToParents(new CallScope(CallAsync(call)));
            return new BuiltScope(callScope.Work);
        }

        private async Task CallAsync(Func<CancellationToken, Task> call)
        {
            await WaitForParentsAsync();
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(
                _parents.Select(parent => parent.InvalidationToken).ToArray());
            await call(ended.Token);
        }

        private sealed class CallScope(Task work) : Scope
        {
            public Task Work { get; } = work;

            protected override async Task OnEndedAsync()
            {
                try
                {
                    await Work;
                }
                catch (Exception)
                {
                    // The call's own failure or cancellation is its caller's to see.
                }
            }
        }

        public Scoped<TOut> AsyncProvide<TOut>(Func<T, CancellationToken, Task<TOut>> provider) =>
            Provide<TOut>((value, provided) => provider(value, provided.InvalidationToken));

        public HostingBuilder<T, THosted> Hosting<THosted>(Func<T, THosted> factory) where THosted : ScopeHosted =>
            new(this, factory);

        internal Scoped<TOut> Provide<TOut>(Func<T, Scoped<TOut>, Task<TOut>> provider)
        {
            var provided = AddToParents(new Scoped<TOut>());
            _ = ProvideAsync();
            return provided;

            async Task ProvideAsync()
            {
                try
                {
                    await WaitForParentsAsync();
                    provided.Activate(await provider(_source.Value, provided));
                }
                catch (Exception e)
                {
                    provided.Fail(e);
                }
            }
        }

        private TScope AddToParents<TScope>(TScope child) where TScope : Scope
        {
            foreach (var parent in _parents)
            {
                parent.AddChild(child);
            }

            return child;
        }

        private Task WaitForParentsAsync() =>
            Task.WhenAll(_parents.Select(parent => parent.WaitForActivationOfWorkAsync()));
    }

    public sealed class HostingBuilder<T, THosted> where THosted : ScopeHosted
    {
        private readonly ScopeBuilder<T> _builder;
        private readonly Func<T, THosted> _factory;

        internal HostingBuilder(ScopeBuilder<T> builder, Func<T, THosted> factory)
        {
            _builder = builder;
            _factory = factory;
        }

        /// <summary>
        /// Makes the hosted object as soon as the scopes are active, with the provided scope as
        /// its host scope.
        /// </summary>
        public Scoped<TOut> BlockingProvide<TOut>(Func<THosted, TOut> provider) =>
            _builder.Provide<TOut>((value, provided) =>
                Task.FromResult(provider(ScopeHosted.Construct(provided, () => _factory(value)))));
    }

    public abstract class Module<TStage>
    {
        private readonly Scoped<Module<TStage>> _lifetime = new();

        /// <summary>
        /// The parent is the host's business; this stand-in lets the host activate and end each
        /// module itself.
        /// </summary>
        protected Module(object? parent = null)
        {
        }

        public void Activate() => _lifetime.Activate(this);

        public Task EndAsync() => _lifetime.EndAsync();

        protected ScopeBuilder<Module<TStage>> WhenActive() => new(_lifetime, _lifetime);

        protected ScopeBuilder<T> WhenActive<T>(Scoped<T> scope) => new(_lifetime, scope);
    }
}

namespace Google.Hpe.Scoping.ScopeHost
{
    /// <summary>
    /// An object made by Hosting(...), which knows the scope that hosts it from its constructor on.
    /// </summary>
    public abstract class ScopeHosted
    {
        [ThreadStatic] private static Scope? _constructingHost;

        protected ScopeHosted()
        {
            HostScope = _constructingHost ?? throw new InvalidOperationException("Made outside Hosting(...)");
        }

        protected Scope HostScope { get; }
        protected CancellationToken HostInvalidationToken => HostScope.InvalidationToken;

        internal static THosted Construct<THosted>(Scope host, Func<THosted> factory)
        {
            _constructingHost = host;
            try
            {
                return factory();
            }
            finally
            {
                _constructingHost = null;
            }
        }
    }
}
