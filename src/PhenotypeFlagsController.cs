using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.ScopeHost;
using Google.Hpe.Service.Phenotype;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.StartupPathFlags;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// Facade for the service to get at Battlestar flags in a persistent way.
    /// It maintains notifications of changed flags, so clients do not need to respond to them.
    /// </summary>
    public class PhenotypeFlagsController : ScopeHosted, IPhenotypeFlagsController, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IPhenotypeModule _phenotypeModule;
        private readonly IPhenotypeController _phenotypeController;
        private readonly IStartupPathFlagsModule _startupPathFlagsModule;
        private readonly object _serviceFlagsMutex = new();
        private AtomicBoolean _refreshPending;
        private BattlestarFlagsCheckout? _serviceFlags;

        private readonly Task<IPhenotypeModule.InitialSyncAttemptOutcome> _initialSyncAttemptTask;

        public PhenotypeFlagsController(IPhenotypeModule phenotypeModule, IPhenotypeController phenotypeController,
            IStartupPathFlagsModule startupPathFlagsModule)
        {
            _phenotypeModule = Require.NotNull(phenotypeModule);
            _phenotypeController = Require.NotNull(phenotypeController);
            // The startup-path module may be null; every use below is null-conditional.
            _startupPathFlagsModule = startupPathFlagsModule;
            // The first checkout is taken in the constructor, so GetSnapshot always has a snapshot
            // to return.
            _serviceFlags = GetServiceFlags();
            _startupPathFlagsModule?.UpdatePhenotypeFlags(_serviceFlags.Snapshot);
            _phenotypeModule.OnSoleUseSite += RefreshFlagsIfSoleUseSite;
            // Starts without awaiting, so the task exists as soon as construction ends.
            _initialSyncAttemptTask = Task.Run(InitialFetchAsync);
        }

        private BattlestarFlagsCheckout GetServiceFlags()
        {
            return _phenotypeController.CheckOutFlagsSnapshot(
                IPhenotypeModule.SnapshotUseSite.PhenotypeFlagsModule);
        }

        /// <summary>
        /// Each property takes the lock separately, so two reads may come from different snapshots
        /// if a refresh happens between them.
        /// </summary>
        public ExperimentFlagSnapshot.Types.Features Flags => GetSnapshot().Features;
        public string ExperimentToken => GetSnapshot().ExperimentToken?.ToBase64();
        public string ServerTriggerToken => GetSnapshot().ServerTriggerToken;

        /// <summary>
        /// Notification an update of the flags held by this instance has occurred.
        /// </summary>
        public event EventHandler OnFlagsRefreshed;

        public void Refresh()
        {
            _log.Info($"refreshing service view of flags");
            // Check-in and re-checkout happen under one lock, so readers never see a snapshot that
            // was already checked in.
            using (Lock.On(_serviceFlagsMutex))
            {
                _serviceFlags?.CheckIn();
                _serviceFlags = GetServiceFlags();
                _startupPathFlagsModule?.UpdatePhenotypeFlags(_serviceFlags.Snapshot);
            }
            // Raised outside the lock so handlers can read the flags without deadlocking.
            OnFlagsRefreshed?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc cref="IPhenotypeFlagsController.GetFlagsCheckoutDetails"/>
        public PhenotypeDetails.Types.FlagsCheckoutDetails GetFlagsCheckoutDetails()
        {
            return _phenotypeController.GetFlagsCheckoutDetails();
        }

        /// <summary>
        /// Gets the serving snapshot in a thread-safe manner.
        /// </summary>
        private ExperimentFlagSnapshot GetSnapshot()
        {
            using (Lock.On(_serviceFlagsMutex))
            {
                return _serviceFlags.Snapshot;
            }
        }

        private void RefreshFlagsIfSoleUseSite(object sender, SoleUseSiteArgs args)
        {
            // Events after the host scope is invalidated are ignored.
            if (HostScope.IsInvalidated)
            {
                return;
            }
            if (args.UseSite != IPhenotypeModule.SnapshotUseSite.PhenotypeFlagsModule)
            {
                return;
            }
            // We only want to refresh once whether or not we're still the sole use site when the task
            // gets around to running, so use the atomic boolean as a guard against duplicate updates.
            if (!_refreshPending.CompareAndSet(false, true))
            {
                return;
            }

            // Refreshes only when the newer snapshot actually differs, which avoids needless
            // checkouts and events.
            if (GetFlagsCheckoutDetails().IsNewSnapshotWithDifferencesAvailable())
            {
                _log.Info($"will refresh flags as sole flags use site.");
                Refresh();
                _log.Info($"done refreshing flags as sole flags use site.");
            }
            // The guard is released only on the normal path; an exception from the check or the
            // refresh would leave it set, blocking later refreshes.
            _refreshPending.Value = false;
        }

        private async Task<IPhenotypeModule.InitialSyncAttemptOutcome> InitialFetchAsync()
        {
            IPhenotypeModule.InitialSyncAttemptOutcome result;
            try
            {
                _log.Info($"Waiting for initial fetch to complete.");
                result = await _phenotypeModule.BestEffortWaitForInitialSyncAsync(HostInvalidationToken);

            }
            catch (OperationCanceledException)
            {
                _log.Info($"Initial fetch was cancelled.");
                // On cancellation no refresh is attempted and the guard is left untouched.
                return IPhenotypeModule.InitialSyncAttemptOutcome.Cancelled;
            }
            // Use the atomic boolean as a guard against duplicate updates.
            if (!_refreshPending.CompareAndSet(false, true))
            {
                return result;
            }
            // We can potentially see flags at a snapshot even if our own sole-site flag update
            // wasn't completed, so check if we have a newer version and refresh with it.
            if (GetFlagsCheckoutDetails().IsNewSnapshotWithDifferencesAvailable())
            {
                _log.Info($"Refreshing flags after initial fetch.");
                Refresh();
                _log.Info($"Done refreshing flags after initial fetch.");
            }
            _refreshPending.Value = false;
            return result;
        }

        public Task<IPhenotypeModule.InitialSyncAttemptOutcome> 
            BestEffortWaitForInitialSyncAsync(CancellationToken cancellationToken) =>
            Check.NotNull(_initialSyncAttemptTask, "Method unavailable before module activation")
                .WaitAsync(cancellationToken);

        public void Dispose()
        {
            // Unsubscribes so the module no longer holds this instance; the held checkout is not
            // checked in here.
            _phenotypeModule.OnSoleUseSite -= RefreshFlagsIfSoleUseSite;
        }
    }
}
