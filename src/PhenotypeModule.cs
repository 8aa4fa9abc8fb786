/*
 * Brings up the Phenotype experiment-flag library once the recorder is active, then hands out
 * pinned flag snapshots to callers and keeps the library's application properties current.
 * Activation runs InitializeModuleAsync, which gathers the hardware spec, the tier assessment and
 * the stored application properties, builds client info, initializes the library with a callback
 * that forwards library events to the recorder, and starts an immediate sync that callers can
 * await. The PhenotypeControllerImpl published through Controller routes checkouts and property
 * updates back into the module; all open checkouts share one committed snapshot, guarded by
 * _committedSnapshotMutex, until the last one is checked in. Application property changes flow
 * through a mutable observable to two loops: one saves them, and the other forwards them to the
 * library only after periodic syncs have started. The IExperimentFlagsDebugModel members give a
 * debug view the snapshot, checkout and sync state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Scoping;
using Google.Hpe.Scoping.BssStages;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Phenotype;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.StartupPathFlags;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using IRecorderState = Google.Play.Games.Metrics.IRecorderState;

namespace Google.Play.Games.Service.Phenotype;

/// <summary>
/// Initializes the Phenotype library when the BSS dependencies are adequately initialized. The initialization
/// involves pulling of information from both local and remote state.
/// </summary>
public partial class PhenotypeModule : Module<Runnable>, IPhenotypeModuleTestInterface, IPhenotypeModule,
    IExperimentFlagsDebugModel
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    // Visible for testing
    public const string DefaultDatabaseFilePath = "phenotype.db";

    /// <summary>
    /// Library events that arrive without detail bytes and have one of these codes are counted
    /// through IncrementHighFrequencyEvent. Other detail-less events are logged one by one.
    /// </summary>
    private static readonly ISet<BattlestarEventCode> _highFrequencyEventCodes =
        new HashSet<BattlestarEventCode>
        {
            BattlestarEventCode.HistogramFlagGetStartingPath,
            BattlestarEventCode.HistogramFlagGetFlagRead,
            BattlestarEventCode.HistogramFlagGetStrictReadCheck,
            BattlestarEventCode.HistogramFlagGetTransactionLookup
        };

    /// <summary>
    /// Used when the test constructor receives no syncNowIfStaleTimeout. It bounds how long
    /// CallSyncNowIfStaleAsync waits for the library's sync callback once the library has accepted
    /// the request.
    /// </summary>
    private static readonly TimeSpan _syncNowIfStaleTimeoutDefault = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Guards _checkOuts and _committedSnapshot in checkout, check-in, checkout details and the
    /// sorted debug listing, so the pinned snapshot and the set of open checkouts change together.
    /// </summary>
    private readonly object _committedSnapshotMutex = new();
    private readonly IHardwareInfoModule _hardwareInfoModule;
    private readonly IBattlestarEnvironment _battlestarEnvironment;
    private readonly IRecorderModule _recorderModule;
    private readonly IDialogService _dialogServiceRef;
    private readonly IPhenotypeLibrary _phenotypeLibrary;
    private readonly IClock _clock;
    private readonly BssStartTime _bssStartTime;
    private readonly IInstallerExperimentTokenManager _installerExperimentTokenManager;
    /// <summary>
    /// Computed once in the constructor from the channel and the installer's terms-of-service flag.
    /// It is then read both by ShouldAttemptImmediateSync and by every checkout record.
    /// </summary>
    private readonly bool _immediateSyncAlwaysAvailable;
    /// <summary>
    /// Full path of the library's database: the LocalAppDataDir of the environment joined with the
    /// filename passed to the constructor.
    /// </summary>
    private readonly string _phenotypeDbPath;
    private readonly IPhenotypeFlagsOverrides _phenotypeFlagsOverrides;
    private readonly IApplicationPropertiesStorage.IFactory _applicationPropertiesStorageFactory;
    private readonly ExperimentFlagsDebugViewModel _experimentFlagsDebugViewModel;
    private readonly IHardwareTierProvider _hardwareTierProvider;
    private readonly TimeSpan _syncNowIfStaleTimeout;

    // mutable
    private readonly MutableProtoObservable<ApplicationProperties> _applicationProperties;
    /// <summary>
    /// Both recorder fields are assigned at the start of InitializeModuleAsync and stay null before
    /// activation. This is why later uses dereference them with the null-forgiving operator.
    /// </summary>
    private IRecorderState? _recorderState;
    private IRecorderLogger? _recorderLogger;
    /// <summary>
    /// Taken from the clock at initialization and reported in seconds in every checkout record.
    /// </summary>
    private DateTimeOffset _moduleStartTime;
    /// <summary>
    /// Both callbacks are kept in fields, so the delegates stay referenced while the module lives.
    /// This matters if the library holds on to them for later invocation.
    /// </summary>
    private EventCallback? _eventCallback;
    private SyncStatusCallback? _syncStatusCallback;
    /// <summary>
    /// Null until InitializeModuleAsync reaches library initialization. It then holds either the
    /// running immediate sync or a completed LibraryError result.
    /// </summary>
    private Task<IPhenotypeModule.InitialSyncAttemptOutcome>? _immediateSyncTask;
    /// <summary>
    /// Open checkouts keyed by the GUID token that was handed to each caller. An entry is removed
    /// when that token is checked in.
    /// </summary>
    private readonly Dictionary<string, FlagsCheckoutInfo> _checkOuts = [];
    /// <summary>
    /// Per-use-site checkout counts. They are incremented on each checkout and are not decremented
    /// on check-in, so they are running totals.
    /// </summary>
    private readonly ConcurrentDictionary<IPhenotypeModule.SnapshotUseSite, ulong> _useSiteCounts = new();
    /// <summary>
    /// The snapshot pinned by the first open checkout. Every later checkout gets this same snapshot
    /// until the number of checkouts drops to zero.
    /// </summary>
    private FlagsOnDiskSnapshot? _committedSnapshot;
    /// <summary>
    /// Non-null only while the debug dialog is open, so a second request can bring the open window
    /// to the front instead of opening another.
    /// </summary>
    private ExperimentFlagsDebugView? _experimentFlagsDebugView;
    /// <summary>
    /// Set by ImmediateSyncAsync or StartPeriodicSyncs. Until it is true, the forward loop drops
    /// property changes instead of sending them to the library.
    /// </summary>
    private bool _periodicSyncStarted;

    /// <summary>
    /// After this amount of time, wait calls return without blocking.
    /// </summary>
    public TimeSpan DefaultInitialSyncTimeout => TimeSpan.FromSeconds(2);

    /// <summary>
    /// Only wait as long as the sync for the initialization takes (up to the wait timeout).
    /// </summary>
    public async Task<IPhenotypeModule.InitialSyncAttemptOutcome> BestEffortWaitForInitialSyncAsync(
        CancellationToken cancellationToken)
    {
        // Waiting for activation first ensures InitializeModuleAsync has run, so
        // _immediateSyncTask has been assigned unless initialization threw. WaitAsync only stops
        // this wait on cancellation; the sync task itself keeps running.
        await Controller.WaitForActivationAsync();
        return await Check.NotNull(_immediateSyncTask, "Phenotype initialization failed")
            .WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Raised by CheckForSoleUseSite with the use site of the only remaining checkout.
    /// </summary>
    public event EventHandler<SoleUseSiteArgs>? OnSoleUseSite;

    /// <summary>
    /// Production constructor: it wires the real library over its interop layer and the system
    /// clock, then delegates everything else to the testable constructor.
    /// </summary>
    public PhenotypeModule(
        IRecorderModule recorderModuleRef,
        IDialogService dialogServiceRef,
        IHardwareInfoModule hardwareInfoModule,
        IBattlestarEnvironment battlestarEnvironment,
        BssStartTime bssStartTime,
        IPhenotypeFlagsOverrides phenotypeFlagsOverrides,
        IApplicationPropertiesStorage.IFactory applicationPropertiesStorageFactory,
        IHardwareTierProvider hardwareTierProvider,
        IHardwareInfoDelegates hardwareInfoDelegates,
        IStartupPathFlagsModule startupPathFlagsModule,
        IInstallerExperimentTokenManager installerExperimentTokenManager,
        string phenotypeDbFilename = DefaultDatabaseFilePath)
        : this(
            recorderModuleRef,
            dialogServiceRef,
            new PhenotypeLibrary(new PhenotypeInterop()),
            hardwareInfoModule,
            battlestarEnvironment,
            Clock.Instance,
            bssStartTime,
            phenotypeDbFilename,
            phenotypeFlagsOverrides,
            applicationPropertiesStorageFactory,
            hardwareTierProvider,
            hardwareInfoDelegates,
            startupPathFlagsModule,
            installerExperimentTokenManager)
    {
    }

    // Visible for testing
    public PhenotypeModule(
        IRecorderModule recorderModuleRef,
        IDialogService dialogServiceRef,
        IPhenotypeLibrary phenotypeLibrary,
        IHardwareInfoModule hardwareInfoModule,
        IBattlestarEnvironment battlestarEnvironment,
        IClock clock,
        BssStartTime bssStartTime,
        string phenotypeDbFilename,
        IPhenotypeFlagsOverrides phenotypeFlagsOverrides,
        IApplicationPropertiesStorage.IFactory applicationPropertiesStorageFactory,
        IHardwareTierProvider hardwareTierProvider,
        IHardwareInfoDelegates hardwareInfoDelegates,
        IStartupPathFlagsModule startupPathFlagsModule,
        IInstallerExperimentTokenManager installerExperimentTokenManager,
        TimeSpan? syncNowIfStaleTimeout = null,
        bool createFlagsController = true)
    {
        _recorderModule = Require.NotNull(recorderModuleRef);
        _dialogServiceRef = Require.NotNull(dialogServiceRef);
        _phenotypeLibrary = Require.NotNull(phenotypeLibrary);
        _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
        _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
        _clock = Require.NotNull(clock);
        _applicationPropertiesStorageFactory = Require.NotNull(applicationPropertiesStorageFactory);
        _bssStartTime = bssStartTime;
        // Path.Combine joins the two parts, for example a LocalAppDataDir of C:\Data with
        // phenotype.db gives C:\Data\phenotype.db. An absolute filename would replace the
        // directory entirely.
        _phenotypeDbPath = Path.Combine(_battlestarEnvironment.LocalAppDataDir,
            Require.NotNull(phenotypeDbFilename));
        _phenotypeFlagsOverrides = Require.NotNull(phenotypeFlagsOverrides);
        _hardwareTierProvider = Require.NotNull(hardwareTierProvider);
        _syncNowIfStaleTimeout = syncNowIfStaleTimeout ?? _syncNowIfStaleTimeoutDefault;
        // This call must come after _battlestarEnvironment is assigned, because
        // ImmediateSyncAlwaysAvailable reads the channel and installer parameters from it.
        _immediateSyncAlwaysAvailable = ImmediateSyncAlwaysAvailable();
        _applicationProperties = new MutableProtoObservable<ApplicationProperties>(new ApplicationProperties());
        _installerExperimentTokenManager = Require.NotNull(installerExperimentTokenManager);
        _experimentFlagsDebugViewModel =
            new ExperimentFlagsDebugViewModel(this, dialogServiceRef, _battlestarEnvironment.AppIcon);
        // These two arguments are only null-checked here. startupPathFlagsModule is captured by
        // the activation and flags-controller lambdas, and hardwareInfoDelegates by the activation
        // lambda.
        Require.NotNull(startupPathFlagsModule);
        Require.NotNull(hardwareInfoDelegates);

        // Perform initialization when the recorder module is active
        Controller = WhenActive(recorderModuleRef.RecorderState)
            .AsyncProvide<IPhenotypeController>(async (IRecorderState r, CancellationToken ct) =>
            {
                // Runs once the recorder state becomes active. Any initialization failure is
                // recorded as a simulated crash and logged, then rethrown, so no controller is
                // produced for that activation.
                try
                {
                    await InitializeModuleAsync(r, startupPathFlagsModule, ct);
                }
                catch (Exception e)
                {
                    hardwareInfoDelegates.RecordSimulatedCrash(
                        "[PhenotypeModule.InitializeModuleAsync failed]", e);
                    _log.Info($"Recording simulated crash: {e:full}");
                    throw;
                }

                // The controller is disposed when its scope is invalidated, and its DisposeAsync
                // shuts the library down.
                return new PhenotypeControllerImpl(this);
            }).DisposeOnInvalidated();

        // Starts the save and forward loops once a controller exists. Both loops read from the
        // same observable and run until their token is cancelled.
        WhenActive(Controller)
            .AsyncCall(SyncApplicationPropertiesAsync);

        // The flags controller is hosted on top of an active Controller. Tests can pass
        // createFlagsController as false to get an already invalidated scope instead.
        FlagsController = createFlagsController
            ? WhenActive(Controller)
                .Hosting(phenotypeController =>
                    new PhenotypeFlagsController(this, phenotypeController, startupPathFlagsModule))
                .BlockingProvide<IPhenotypeFlagsController>(flagsController => flagsController).DisposeOnInvalidated()
            : Scoped<IPhenotypeFlagsController>.Invalidated;
    }

    public Scoped<IPhenotypeController> Controller { get; }

    // Visible for testing
    public Scoped<IPhenotypeFlagsController> FlagsController { get; }

    /// <summary>
    /// Order matters here: the recorder and overrides are set up first, then inputs are gathered
    /// and properties committed, then the library is initialized. Only after a successful
    /// initialization is the immediate sync launched.
    /// </summary>
    private async Task InitializeModuleAsync(IRecorderState recorderState,
        IStartupPathFlagsModule startupPathFlagsModule, CancellationToken cancellationToken)
    {
        _recorderState = recorderState;
        _recorderLogger = _recorderModule.GlobalRecorderLogger;
        _moduleStartTime = _clock.UtcNow;

        // Overrides must be initialized before HasAnyForcedExperimentTags and HasOverrides are
        // queried below.
        _phenotypeFlagsOverrides.Initialize(_dialogServiceRef, _recorderLogger);

        // With forced experiment tags present, any existing database is deleted, so the library
        // starts without a previously stored snapshot. A failed delete is only logged and
        // initialization continues.
        if (_phenotypeFlagsOverrides.HasAnyForcedExperimentTags && File.Exists(_phenotypeDbPath))
        {
            try
            {
                File.Delete(_phenotypeDbPath);
            }
            catch (Exception e)
            {
                _log.Warn(
                    $"Unable to delete Phenotype database at {_phenotypeDbPath}",
                    $"with experiment tags overrides present: {e:full}");
            }
        }

        // Marks the session as running with overrides, so recorded events can be told apart from
        // normal runs.
        if (_phenotypeFlagsOverrides.HasOverrides)
        {
            _recorderState.MergeSessionInvariants(new SessionInvariants
            {
                Phenotype = new PhenotypeInvariants
                {
                    OverridesApplied = true
                }
            });
        }

        // Time from startup until the module is instantiated
        _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.BssPhenotypeModuleInstantiateDuration,
            _bssStartTime.GetTimeSinceStartMs());

        // All three inputs are started before any is awaited, so the hardware spec, tier
        // assessment and property load run concurrently.
        var hardwareInfoModuleSpecTask = _hardwareInfoModule.GetSystemSpecAsync(cancellationToken);
        var hardwareTierAssessmentTask = _hardwareTierProvider.HardwareTierAssessmentTask;
        var applicationPropertiesTask = _applicationPropertiesStorageFactory.Create(_recorderLogger).LoadAsync();
        var systemSpec = await hardwareInfoModuleSpecTask.ConfigureAwait(false);
        var hardwareTierAssessment = await hardwareTierAssessmentTask.ConfigureAwait(false);
        // Forced experiment tags, if any, are applied to the stored properties before anything
        // else changes them.
        var applicationProperties = _phenotypeFlagsOverrides.MaybeApplyForcedExperimentTags(
            await applicationPropertiesTask.ConfigureAwait(false));
        // CpuCount falls back to 0 when no system spec is available.
        applicationProperties.CpuCount = systemSpec?.NumLogicalCores ?? 0;
        // The list is cleared and refilled so that it holds exactly the flag versions active now,
        // not those saved from an earlier run.
        applicationProperties.StartupPathFlagCls.Clear();
        applicationProperties.StartupPathFlagCls.AddRange(startupPathFlagsModule.GetActiveFlagVersions());
        var battlestarClientInfo = GetClientInfo(hardwareTierAssessment, systemSpec);
        _log.Debug($"ClientInfo: {battlestarClientInfo}");
        UpdateMachineTierInApplicationProperties(applicationProperties, battlestarClientInfo);
        // Committed before ObserveStartupPathFlags attaches its handler and before the library
        // starts, so later mutations work on fully populated properties.
        _applicationProperties.Commit(applicationProperties);

        ObserveStartupPathFlags(startupPathFlagsModule);

        // InitializeLibrary catches its own exceptions and returns false instead of throwing.
        var initializedSuccessfully = InitializeLibrary(battlestarClientInfo, applicationProperties);

        if (initializedSuccessfully)
        {
            _log.Info($"done initializing library");
            _recorderLogger.LogInstantEventWithMetric(BattlestarEventCode.BssPhenotypeLibraryInitIcuCommitDurationMs,
                _bssStartTime.GetTimeSinceStartMs());
            // The sync is started but not awaited here. BestEffortWaitForInitialSyncAsync and the
            // debug view observe it through the field.
            _immediateSyncTask = ImmediateSyncAsync(cancellationToken);
        }
        else
        {
            _log.Error($"failed library initialization.");
            _recorderLogger.LogInstantEventWithMetric(
                BattlestarEventCode.BssPhenotypeLibraryInitIcuCommitDurationAttemptedButFailedMs,
                _bssStartTime.GetTimeSinceStartMs());
            // On failure a completed LibraryError task is stored instead, so waiters get an
            // outcome immediately rather than finding the field null.
            _immediateSyncTask = Task.FromResult(IPhenotypeModule.InitialSyncAttemptOutcome.LibraryError);
        }
    }

    /// <summary>
    /// Each time the active flags change, the handler reports a mutation only when the active set
    /// differs from the stored list. Equal sets leave the properties untouched.
    /// </summary>
    private void ObserveStartupPathFlags(IStartupPathFlagsModule startupPathFlagsModule)
    {
        startupPathFlagsModule.OnActiveFlagsChanged += () =>
        {
            _applicationProperties.Mutate((ApplicationProperties props) =>
            {
                // Make a copy for the comparison to get around ApplicationProperties being an atomic model
                // and needing the whole class to be compared.
                // It's a small object so this perf overhead is acceptable.
                var startupFlagsSet = startupPathFlagsModule.GetActiveFlagVersions();
                // SetEquals ignores order and duplicates, so for example an active set {a, b}
                // against a stored list [b, a] counts as unchanged.
                var changed = !startupFlagsSet.SetEquals(props.StartupPathFlagCls);
                if (changed)
                {
                    props.StartupPathFlagCls.Clear();
                    props.StartupPathFlagCls.AddRange(startupFlagsSet);
                }

                return changed;
            });
        };
    }

    /// <summary>
    /// Both loops run until cancellation, and the combined task completes only when both have
    /// ended.
    /// </summary>
    private Task SyncApplicationPropertiesAsync(CancellationToken cancellationToken) => Task.WhenAll(
        ForwardApplicationPropertiesToLibraryAsync(cancellationToken),
        SaveApplicationPropertiesAsync(cancellationToken)
    );

    /// <summary>
    /// Only the new value of each change pair is used. Null values are skipped.
    /// </summary>
    private async Task ForwardApplicationPropertiesToLibraryAsync(CancellationToken cancellationToken)
    {
        await foreach (var (_, applicationProperties) in
                       _applicationProperties.AllChangesAsync(cancellationToken))
        {
            if (applicationProperties == null)
                continue;

            // Changes arriving before periodic syncs start are dropped, not queued.
            // StartPeriodicSyncs later triggers a fresh change so the current properties still
            // reach the library.
            if (!_periodicSyncStarted)
            {
                _log.Info(
                    $"Periodic sync not started. Not sending application properties to library.");
                continue;
            }

            try
            {
                _log.Info($"Forwarding application properties to library.");
                // The library applies the properties and syncs at once. Its completion callback
                // only logs the result, and a throwing call is logged without ending the loop.
                _phenotypeLibrary.UpdateApplicationPropertiesAndSyncNow(
                    applicationProperties,
                    success =>
                    {
                        if (success)
                        {
                            _log.Info($"sync succeeded after setting new application properties");
                        }
                        else
                        {
                            _log.Warn($"sync failed after setting new application properties");
                        }
                    });
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to forward application properties to library: {e}");
            }
        }
    }

    private async Task SaveApplicationPropertiesAsync(CancellationToken cancellationToken)
    {
        // Every change is saved through a newly created storage object. A failed save is logged
        // and the loop keeps waiting for the next change.
        await foreach (ApplicationProperties applicationProperties in
                       _applicationProperties.AllChangesOfAsync(p => p, cancellationToken))
        {
            try
            {
                await _applicationPropertiesStorageFactory.Create(_recorderLogger).SaveAsync(applicationProperties);
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to save application properties: {e}");
            }
        }
    }

    /// <summary>
    /// Repeated calls do nothing after the first.
    /// </summary>
    public void StartPeriodicSyncs()
    {
        if (_periodicSyncStarted)
        {
            _log.Info($"not starting periodic syncs after onboarding since syncing already started");
            return;
        }

        _log.Info($"starting periodic syncs after onboarding");
        _periodicSyncStarted = true;
        // The mutation changes nothing but returns true, which marks the properties as changed.
        // The forward loop then sends the current properties now that the flag is set.
        _applicationProperties.Mutate(_ => true);
    }

    /// <summary>
    /// For example, any channel other than Dev or Canary gives true. Dev with
    /// TermsOfServiceAgreement true gives true, while Dev with no installer parameters gives false.
    /// </summary>
    private bool ImmediateSyncAlwaysAvailable()
    {
        switch (_battlestarEnvironment.OmahaChannel)
        {
            case OmahaChannel.Dev:
            case OmahaChannel.Canary:
                break;
            default:
                return true;
        }

        return _battlestarEnvironment.BattlestarInstallerParams?.TermsOfServiceAgreement ?? false;
    }

    /// <summary>
    /// Used for logging only. A snapshot with no ClientSyncTime is shown as "not synced", and
    /// SignedIn is logged as the inverse of IsZwieback.
    /// </summary>
    private static void TraceCommittedSnapshot(FlagsOnDiskSnapshot committedSnapshot)
    {
        var clientSyncTimeSeconds = committedSnapshot.ClientSyncTime?.ToUnixTimeSeconds().ToString() ?? "not synced";
        _log.Info($"committing to new snapshot -",
            $"ClientSyncTime: {clientSyncTimeSeconds},",
            $"ServerTimestamp: {committedSnapshot.Snapshot.ServerTimestamp},",
            $"SyncedThisInstance: {committedSnapshot.Snapshot.SyncedThisInstance},",
            $"SignedIn: {!committedSnapshot.Snapshot.IsZwieback},",
            $"HasExperimentToken: {committedSnapshot.Snapshot.HasExperimentToken}.");
    }

    /// <summary>
    /// Optional fields are copied only when the snapshot has them. For example, a snapshot with no
    /// server timestamp reports IsDefault as true and leaves ServerTimestampSec unset.
    /// </summary>
    private static PhenotypeDetails.Types.FlagsCheckoutDetails.Types.SnapshotDetails GetRecorderDetails(
        FlagsOnDiskSnapshot snapshot)
    {
        var snapshotForRecorder = new PhenotypeDetails.Types.FlagsCheckoutDetails.Types.SnapshotDetails
        {
            IsDefault = !snapshot.Snapshot.HasServerTimestamp,
            IsZwieback = snapshot.Snapshot.IsZwieback
        };
        if (snapshot.Snapshot.HasServerTimestamp)
        {
            snapshotForRecorder.ServerTimestampSec = (ulong)snapshot.Snapshot.ServerTimestamp;
        }

        if (snapshot.ClientSyncTime != null)
        {
            snapshotForRecorder.ClientSyncTimestampSec = (ulong)snapshot.ClientSyncTime.Value.ToUnixTimeSeconds();
        }

        if (snapshot.Snapshot.HasSyncedThisInstance)
        {
            snapshotForRecorder.SyncedThisInstance = snapshot.Snapshot.SyncedThisInstance;
        }

        return snapshotForRecorder;
    }

    /// <summary>
    /// Decides under the lock whether exactly one checkout is open, then raises OnSoleUseSite after
    /// leaving its own lock block. Without an argument the null site never matches, so a single
    /// open checkout always raises the event.
    /// </summary>
    private void CheckForSoleUseSite(IPhenotypeModule.SnapshotUseSite? currentCheckoutUseSite = null)
    {
        FlagsCheckoutInfo checkOut;
        using (Lock.On(_committedSnapshotMutex))
        {
            if (_checkOuts.Count != 1)
                return;

            checkOut = _checkOuts.Values.Single();
            if (currentCheckoutUseSite == checkOut.UseSite)
                // Still under the scope of a `CheckOutFlagsSnapshot`, so don't let anyone else know that there's
                // only one use site.
                return;
        }

        OnSoleUseSite?.Invoke(this, new SoleUseSiteArgs(checkOut.UseSite));
    }

    // Visible for inheritance injection
    protected virtual BattlestarFlagsCheckout CheckOutFlagsSnapshot(IPhenotypeModule.SnapshotUseSite useSite)
    {
        // The first checkout pins the latest on-disk snapshot as the committed one. Later
        // checkouts get that same snapshot, and the record logged for each checkout shows how far
        // the disk has moved since the pin.
        _log.Info($"checking out flags snapshot for {useSite}");
        using (Lock.On(_committedSnapshotMutex))
        {
            // This runs before the new checkout is added, so it only sees earlier checkouts.
            // Passing the current site keeps a lone checkout from that same site from raising the
            // event.
            CheckForSoleUseSite(useSite);

            var latestSnapshotOnDisk = GetLatestSnapshotOnDisk();
            var isInitialCheckout = _committedSnapshot == null;
            // Set the committed snapshot only if it's the first checkout
            if (isInitialCheckout)
            {
                // Recorder state is updated only when a new snapshot is pinned, not on every
                // checkout.
                _committedSnapshot = latestSnapshotOnDisk;
                TraceCommittedSnapshot(_committedSnapshot);
                UpdateRecorderForCommitIfNecessary(_committedSnapshot.Snapshot);
            }

            // The first checkout from a site yields 1 and the next one from that site yields 2.
            var useSiteCount =
                _useSiteCounts.AddOrUpdate(useSite, 1, (_, count) => count + 1);
            _log.Debug($"use site count for {useSite}: {useSiteCount}");

            var details = new RecordDetails
            {
                PhenotypeDetails = new PhenotypeDetails
                {
                    FlagsCheckoutDetails = new PhenotypeDetails.Types.FlagsCheckoutDetails
                    {
                        LatestOnDiskSnapshot = GetRecorderDetails(latestSnapshotOnDisk),
                        CommittedSnapshot = GetRecorderDetails(_committedSnapshot!),
                        LatestFlagsDiffer = !FlagValuesEqual(latestSnapshotOnDisk, _committedSnapshot),
                        LatestExperimentTokenDiffers =
                            !ExperimentTokensEqual(latestSnapshotOnDisk, _committedSnapshot),
                        UseSite = (uint)useSite,
                        UseSiteCount = useSiteCount,
                        PhenotypeModuleStartTimestampSec = (ulong)_moduleStartTime.ToUnixTimeSeconds(),
                        ImmediateSyncAvailable = _immediateSyncAlwaysAvailable,
                    }
                }
            };

            // The first checkout after the committed snapshot was cleared logs the
            // initial-checkout event code. All other checkouts log the plain code.
            var eventCode = isInitialCheckout
                ? BattlestarEventCode.BssPhenotypeMaybeCommittedInitialFlagsCheckedOut
                : BattlestarEventCode.BssPhenotypeMaybeCommittedFlagsCheckedOut;
            _log.Debug($"logging {eventCode} for checked out snapshot");
            _recorderLogger!.LogInstantEvent(eventCode, details);

            _log.Debug($"calculating Guid for checked out snapshot");
            // The random token is both the key in _checkOuts and the value the caller hands back
            // on check-in.
            var token = Guid.NewGuid().ToString();
            var flagsCheckoutInfo = new FlagsCheckoutInfo(useSite, _clock.UtcNow);
            _checkOuts.Add(token, flagsCheckoutInfo);
            _log.Info($"done checking out flags snapshot for {useSite}({useSiteCount})");
            // CheckInFlagsSnapshot is passed as the check-in callback, so returning the checkout
            // releases the token under the same mutex.
            var battlestarFlagsCheckout = new BattlestarFlagsCheckout(_committedSnapshot!.Snapshot, token,
                CheckInFlagsSnapshot);
            // In dev environments, sidebar collapsibility is forced off on the snapshot handed out
            // by this checkout.
            if (_battlestarEnvironment.IsDev)
            {
                battlestarFlagsCheckout.Snapshot.Features.SidebarFeature.EnableSidebarCollapsibility = false;
            }
            return battlestarFlagsCheckout;
        }
    }

    /// <summary>
    /// Copies the experiment token and cookie from a newly pinned snapshot into the recorder state,
    /// then refreshes the installer token. All of this is skipped when overrides are active, so no
    /// overridden snapshot feeds the recorder.
    /// </summary>
    private void UpdateRecorderForCommitIfNecessary(ExperimentFlagSnapshot snapshot)
    {
        if (_phenotypeFlagsOverrides.HasOverrides)
        {
            _log.Debug($"not updating recorder with token or cookie when using overrides");
            return;
        }

        if (snapshot.HasExperimentToken)
        {
            _log.Debug($"setting new experiment token");
            // The token is stored in slot 0 of the recorder state.
            _recorderState!.SetExperimentToken(0, snapshot.ExperimentToken.ToByteArray());
            _log.Debug($"done setting new experiment token");
        }

        if (snapshot.HasZwiebackCookie)
        {
            _log.Debug($"setting new zwieback cookie");
            _recorderState!.SetZwiebackCookie(snapshot.ZwiebackCookie);
        }

        // This runs even when the snapshot has no experiment token. A TTL of 30 days in the
        // snapshot becomes a 30-day TimeSpan.
        _installerExperimentTokenManager.UpdateToken(
            _recorderState!,
            TimeSpan.FromDays(snapshot.Features.RecorderFeature.InstallerExperimentTokenTtlDays));

        _log.Debug($"done updating recorder for commit");
    }

    /// <summary>
    /// Reads the disk snapshot before taking the lock, then compares it with whatever is pinned.
    /// With nothing checked out, CommittedSnapshot stays unset and LatestFlagsDiffer is true.
    /// </summary>
    private PhenotypeDetails.Types.FlagsCheckoutDetails GetFlagsCheckoutDetails()
    {
        var latestSnapshotOnDisk = GetLatestSnapshotOnDisk();
        PhenotypeDetails.Types.FlagsCheckoutDetails details;
        using (Lock.On(_committedSnapshotMutex))
        {
            details = new PhenotypeDetails.Types.FlagsCheckoutDetails
            {
                LatestOnDiskSnapshot = GetRecorderDetails(latestSnapshotOnDisk),
                LatestFlagsDiffer = !FlagValuesEqual(latestSnapshotOnDisk, _committedSnapshot),
                LatestExperimentTokenDiffers = !ExperimentTokensEqual(latestSnapshotOnDisk, _committedSnapshot),
                PhenotypeModuleStartTimestampSec = (ulong)_moduleStartTime.ToUnixTimeSeconds()
            };
            if (_committedSnapshot != null)
            {
                details.CommittedSnapshot = GetRecorderDetails(_committedSnapshot);
            }
        }

        return details;
    }

    public bool WasLaunchedWithOverrides => _phenotypeFlagsOverrides.WasLaunchedWithOverrides;

    /// <summary>
    /// Returns false whenever either side is null, so a missing committed snapshot always counts as
    /// differing.
    /// </summary>
    private static bool FlagValuesEqual(FlagsOnDiskSnapshot? snapshot1, FlagsOnDiskSnapshot? snapshot2) =>
        snapshot1 != null && snapshot2 != null &&
        snapshot1.Snapshot.Features.Equals(snapshot2.Snapshot.Features);

    /// <summary>
    /// Empty tokens are normalized to null first, so a snapshot with an empty token matches a
    /// snapshot with no token or a missing snapshot.
    /// </summary>
    private static bool ExperimentTokensEqual(FlagsOnDiskSnapshot? snapshot1, FlagsOnDiskSnapshot? snapshot2)
    {
        var token1 = snapshot1?.Snapshot.ExperimentToken;
        if (token1?.IsEmpty == true) token1 = null;
        var token2 = snapshot2?.Snapshot.ExperimentToken;
        if (token2?.IsEmpty == true) token2 = null;

        return token1 == token2;
    }

    /// <summary>
    /// Removing an unknown token leaves the dictionary unchanged. Once no checkout remains, the pin
    /// is dropped so the next checkout reads the disk afresh.
    /// </summary>
    private void CheckInFlagsSnapshot(string checkedOutToken)
    {
        using (Lock.On(_committedSnapshotMutex))
        {
            _checkOuts.Remove(checkedOutToken);
            if (_checkOuts.Count == 0)
            {
                _log.Info($"Clearing committed snapshot as nothing is checked out.");
                _committedSnapshot = null;
            }

            // For example, with checkouts open from sites A and B, checking in B leaves one entry,
            // so the event is raised for A.
            CheckForSoleUseSite();
        }
    }

    /// <summary>
    /// Returns the pinned snapshot, or null when nothing is checked out.
    /// </summary>
    FlagsOnDiskSnapshot? IExperimentFlagsDebugModel.GetCommittedSnapshot() => _committedSnapshot;

    FlagsOnDiskSnapshot IExperimentFlagsDebugModel.GetLatestSnapshotOnDisk() =>
        GetLatestSnapshotOnDisk();

    /// <summary>
    /// Asks the library for its current state bytes and last sync time on every call and parses
    /// them into a new snapshot. Flag overrides are applied last, so callers see the overridden
    /// values.
    /// </summary>
    private FlagsOnDiskSnapshot GetLatestSnapshotOnDisk()
    {
        FlagsOnDiskSnapshot flagsOnDiskSnapshot = new(
            ExperimentFlagSnapshot.Parser.ParseFrom(_phenotypeLibrary.GetExperimentState()),
            _phenotypeLibrary.GetLastSyncTime());
        return _phenotypeFlagsOverrides.MaybeApplyFlagOverrides(flagsOnDiskSnapshot);
    }

    /// <summary>
    /// Marks periodic syncs as started before enabling the library's debug syncs. A missing native
    /// entry point is reported as InvalidOperationException.
    /// </summary>
    bool IExperimentFlagsDebugModel.ForceSync()
    {
        try
        {
            StartPeriodicSyncs();
            return _phenotypeLibrary.EnableDebugPeriodicSyncs();
        }
        catch (EntryPointNotFoundException e)
        {
            throw new InvalidOperationException("EnableDebugPeriodicSyncs not available", e);
        }
    }

    /// <summary>
    /// A missing native entry point is likewise rewrapped as InvalidOperationException.
    /// </summary>
    bool IExperimentFlagsDebugModel.DebugCorruptDatabaseFile()
    {
        try
        {
            return _phenotypeLibrary.DebugCorruptDatabaseFile();
        }
        catch (EntryPointNotFoundException e)
        {
            throw new InvalidOperationException("DebugCorruptDatabaseFile not available", e);
        }
    }

    /// <summary>
    /// Lists open checkouts oldest first, copied into a new list while the lock is held.
    /// </summary>
    List<FlagsCheckoutInfo> IExperimentFlagsDebugModel.GetSortedCheckoutInfo()
    {
        using (Lock.On(_committedSnapshotMutex))
        {
            return _checkOuts.Values.OrderBy(v => v.CheckoutTime).ToList();
        }
    }

    /// <summary>
    /// Shows the outcome once the immediate sync task has completed, and "still running" otherwise.
    /// </summary>
    string IExperimentFlagsDebugModel.GetImmediateSyncAttemptOutcome() =>
        _immediateSyncTask.TryGetCompletedResult(out var outcome)
            ? outcome.ToString()
            : "still running";

    /// <summary>
    /// If the debug dialog is already open it is only activated. Otherwise a new view is created,
    /// its snapshot text is filled in, and it is shown modally.
    /// </summary>
    void IPhenotypeModule.ShowDebugScreen()
    {
        if (_experimentFlagsDebugView != null)
        {
            _experimentFlagsDebugView.Activate();
            return;
        }

        _experimentFlagsDebugView = new ExperimentFlagsDebugView(_experimentFlagsDebugViewModel);

        _experimentFlagsDebugViewModel.UpdateSnapshotTextBlocks();
        _experimentFlagsDebugView.ShowDialog();
        // ShowDialog returns once the window is closed, so the next request opens a new one.
        _experimentFlagsDebugView = null;
    }

    /// <summary>
    /// The three values are always assigned, but a change is reported only when at least one of
    /// them differs. Re-sending the same graphics API, hypervisor and tier reports no change.
    /// </summary>
    private void UpdateApplicationProperties(GraphicsApiType graphicsApiType,
        HypervisorType hypervisorType, MachineTier machineTier)
    {
        _applicationProperties.Mutate(props =>
        {
            _log.Info($"setting new application properties: ",
                $"{graphicsApiType} {hypervisorType} {machineTier}");

            var readyToPropagate = props.GraphicsApiType != graphicsApiType ||
                props.HypervisorType != hypervisorType ||
                props.MachineTier != machineTier;

            props.GraphicsApiType = graphicsApiType;
            props.HypervisorType = hypervisorType;
            props.MachineTier = machineTier;
            return readyToPropagate;
        });
    }

    /// <summary>
    /// Completes when the observable has processed all pending changes.
    /// </summary>
    Task<bool> IPhenotypeModuleTestInterface.ProcessAllStateChangesAsync() =>
        ((IPhenotypeModuleTestInterface)this).ApplicationProperties.WaitUntilIdleAsync();

    IMutableProtoObservableTestInterface<ApplicationProperties>
        IPhenotypeModuleTestInterface.ApplicationProperties => _applicationProperties;

    /// <summary>
    /// Thin controller handed out through Controller. Every call goes back into the owning module,
    /// and disposing it shuts the library down.
    /// </summary>
    private class PhenotypeControllerImpl : IPhenotypeController, IAsyncDisposable
    {
        private readonly PhenotypeModule _module;

        public PhenotypeControllerImpl(PhenotypeModule module)
        {
            _module = module;
        }

        public BattlestarFlagsCheckout CheckOutFlagsSnapshot(IPhenotypeModule.SnapshotUseSite useSite) =>
            _module.CheckOutFlagsSnapshot(useSite);

        public PhenotypeDetails.Types.FlagsCheckoutDetails GetFlagsCheckoutDetails() =>
            _module.GetFlagsCheckoutDetails();

        public void UpdateApplicationProperties(GraphicsApiType graphicsApiType, HypervisorType hypervisorType,
            MachineTier machineTier) => _module.UpdateApplicationProperties(graphicsApiType, hypervisorType,
            machineTier);

        public ValueTask DisposeAsync() => new(_module.ShutDownLibraryAsync());
    }

    // Visible for test inheritance
    protected virtual bool InitializeLibrary(BattlestarClientInfo battlestarClientInfo,
        ApplicationProperties applicationProperties)
    {
        try
        {
            // Library events without detail bytes are counted or logged by code alone. Events with
            // detail bytes are parsed as PhenotypeDetails and logged together with those details.
            _eventCallback = (int eventCode, byte[]? phenotypeDetailBytes) =>
            {
                if (phenotypeDetailBytes == null)
                {
                    if (_highFrequencyEventCodes.Contains((BattlestarEventCode)eventCode))
                    {
                        _recorderLogger!.IncrementHighFrequencyEvent((BattlestarEventCode)eventCode);
                    }
                    else
                    {
                        _recorderLogger!.LogInstantEvent((BattlestarEventCode)eventCode);
                    }
                }
                else
                {
                    var phenotypeDetails = PhenotypeDetails.Parser.ParseFrom(phenotypeDetailBytes);
                    _recorderLogger!.LogInstantEvent(
                        (BattlestarEventCode)eventCode,
                        new RecordDetails { PhenotypeDetails = phenotypeDetails });
                }
            };
            // The library binary is loaded from the service executable's directory.
            var phenotypeBinFilename = Path.Combine(_battlestarEnvironment.ServiceExeDir, "phenotype_delegate_lib.dll");

            // The library gets the database path, client info, the initial properties and the
            // event callback in a single call. Any exception becomes a false result.
            return _phenotypeLibrary.Initialize(phenotypeBinFilename, _phenotypeDbPath,
                battlestarClientInfo, applicationProperties, _eventCallback);
        }
        catch (Exception e)
        {
            _log.Error($"Failed to initialize Phenotype library: {e}");
            return false;
        }
    }

    /// <summary>
    /// Maps the client tier onto the application-property tier. A tier outside the five listed
    /// values throws ArgumentOutOfRangeException.
    /// </summary>
    private void UpdateMachineTierInApplicationProperties(ApplicationProperties applicationProperties,
        BattlestarClientInfo battlestarClientInfo)
    {
        var machineTier = battlestarClientInfo.BattlestarMachineTier switch
        {
            BattlestarClientInfo.Types.BattlestarMachineTier.Unknown => MachineTier.Unknown,
            BattlestarClientInfo.Types.BattlestarMachineTier.Low => MachineTier.Low,
            BattlestarClientInfo.Types.BattlestarMachineTier.Modest => MachineTier.Modest,
            BattlestarClientInfo.Types.BattlestarMachineTier.Good => MachineTier.Good,
            BattlestarClientInfo.Types.BattlestarMachineTier.High => MachineTier.High,
            _ => throw new ArgumentOutOfRangeException()
        };

        if (machineTier == applicationProperties.MachineTier) return;
        applicationProperties.MachineTier = machineTier;
    }

    /// <summary>
    /// When a sync is allowed, this marks periodic syncs as started, logs the decision, and times
    /// the call. The outcome is recorded with its elapsed milliseconds. A refused sync returns
    /// NotAvailable without being recorded.
    /// </summary>
    private async Task<IPhenotypeModule.InitialSyncAttemptOutcome> ImmediateSyncAsync(
        CancellationToken cancellationToken)
    {
        if (!ShouldAttemptImmediateSync())
        {
            _log.Info($"not initiating immediate sync");
            _recorderLogger!.LogInstantEvent(
                BattlestarEventCode.BssPhenotypeSyncNowIfStaleFunctionCheckDoNotInitiate);
            return IPhenotypeModule.InitialSyncAttemptOutcome.NotAvailable;
        }

        _log.Info($"initiating immediate sync");
        // Setting this flag lets the forward loop send later property changes to the library.
        _periodicSyncStarted = true;
        _recorderLogger!.LogInstantEvent(BattlestarEventCode.BssPhenotypeSyncNowIfStaleFunctionCheckInitiate);

        var timer = Stopwatch.StartNew();
        var outcome = await CallSyncNowIfStaleAsync(cancellationToken);
        RecordInitialSyncAttemptOutcome(outcome, timer.ElapsedMilliseconds);
        return outcome;
    }

    /// <summary>
    /// Checked in order: the channel/terms rule, then forced experiment tags, then whether the disk
    /// snapshot carries a server timestamp from an earlier sync.
    /// </summary>
    private bool ShouldAttemptImmediateSync()
    {
        if (_immediateSyncAlwaysAvailable)
        {
            return true;
        }

        // Need to perform a sync to acquire relevant experiment flags.
        if (_phenotypeFlagsOverrides.HasAnyForcedExperimentTags)
        {
            _log.Info($"allowing immediate sync due to forced experiment tags");
            return true;
        }

        var latestSnapshotOnDisk = GetLatestSnapshotOnDisk();
        // "We've synced some time in the past. We just need fresher experiments."
        return latestSnapshotOnDisk.Snapshot.HasServerTimestamp;
    }

    /// <summary>
    /// Asks the library to sync if its data is stale, then waits for the status callback. The
    /// outcome depends on how the wait ends: the callback's success flag gives fresh or stale, the
    /// timeout gives TimedOut, and cancellation gives Cancelled.
    /// </summary>
    private async Task<IPhenotypeModule.InitialSyncAttemptOutcome> CallSyncNowIfStaleAsync(
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return IPhenotypeModule.InitialSyncAttemptOutcome.Cancelled;
        }

        // The semaphore starts at zero, so the wait below blocks until the callback releases it
        // once.
        using var callbackCalled = new SemaphoreSlim(0);
        var freshSnapshotAvailableAfterCallback = false;
        // Phenotype will early return only for function scheduling in this case, so must wait for the signal
        // that the callback was called.
        _syncStatusCallback = (bool success) =>
        {
            _log.Debug($"SyncStatusCallback called: {success}");
            freshSnapshotAvailableAfterCallback = success;
            try
            {
                callbackCalled.Release();
            }
            catch (ObjectDisposedException)
            {
                // This can happen if the timeout fires (and we then dispose of the SemaphoreSlim) before the callback
                // triggers. Ignoring it is fine, since we then emit the timeout outcome instead.
            }
        };

        // A false result means the library did not accept the request, so the method returns
        // LibraryError without waiting for a callback.
        var synchronousFunctionCheckSucceeded = _phenotypeLibrary.SyncNowIfStale(_syncStatusCallback);
        if (!synchronousFunctionCheckSucceeded)
        {
            return IPhenotypeModule.InitialSyncAttemptOutcome.LibraryError;
        }

        try
        {
            // WaitAsync returns false when _syncNowIfStaleTimeout elapses first, and throws
            // OperationCanceledException when the token is cancelled.
            var callbackCalledBeforeTimeout = await callbackCalled.WaitAsync(_syncNowIfStaleTimeout, cancellationToken);
            return callbackCalledBeforeTimeout
                ? (freshSnapshotAvailableAfterCallback
                    ? IPhenotypeModule.InitialSyncAttemptOutcome.FinishedFreshSnapshot
                    : IPhenotypeModule.InitialSyncAttemptOutcome.FinishedStaleSnapshot)
                : IPhenotypeModule.InitialSyncAttemptOutcome.TimedOut;
        }
        catch (OperationCanceledException)
        {
            return IPhenotypeModule.InitialSyncAttemptOutcome.Cancelled;
        }
    }

    /// <summary>
    /// Each outcome goes to its own event code, and most of them carry the elapsed time. Unknown
    /// and NotAvailable are only logged as warnings.
    /// </summary>
    private void RecordInitialSyncAttemptOutcome(
        IPhenotypeModule.InitialSyncAttemptOutcome outcome, long elapsedMilliseconds)
    {
        _log.Info($"immediate sync attempt outcome: {outcome} after {elapsedMilliseconds}ms");
        switch (outcome)
        {
            case IPhenotypeModule.InitialSyncAttemptOutcome.Unknown:
            case IPhenotypeModule.InitialSyncAttemptOutcome.NotAvailable:
                _log.Warn($"Unexpected immediate sync attempt outcome: {outcome}");
                break;
            case IPhenotypeModule.InitialSyncAttemptOutcome.FinishedFreshSnapshot:
                _recorderLogger!.LogInstantEventWithMetric(
                    BattlestarEventCode.BssPhenotypeSuccessSyncNowIfStaleForSnapshotResultFreshElapsedTimeMs,
                    elapsedMilliseconds);
                break;
            case IPhenotypeModule.InitialSyncAttemptOutcome.FinishedStaleSnapshot:
                _recorderLogger!.LogInstantEventWithMetric(
                    BattlestarEventCode.BssPhenotypeSuccessSyncNowIfStaleForSnapshotResultStaleElapsedTimeMs,
                    elapsedMilliseconds);
                break;
            case IPhenotypeModule.InitialSyncAttemptOutcome.LibraryError:
                _recorderLogger!.LogInstantEvent(
                    BattlestarEventCode.BssPhenotypeFailedSyncNowIfStaleInitCallFailure);
                break;
            case IPhenotypeModule.InitialSyncAttemptOutcome.TimedOut:
                _recorderLogger!.LogInstantEventWithMetric(
                    BattlestarEventCode.BssPhenotypeFailedSyncNowIfStaleForSnapshotMaybeStaleTimedOutElapsedTimeMs,
                    elapsedMilliseconds);
                break;
            case IPhenotypeModule.InitialSyncAttemptOutcome.Cancelled:
                _recorderLogger!.LogInstantEventWithMetric(
                    BattlestarEventCode.BssPhenotypeFailedSyncNowIfStaleForSnapshotMaybeStaleCancelledElapsedTimeMs,
                    elapsedMilliseconds);
                break;
        }
    }

    /// <summary>
    /// Builds the client info sent to the library, using Unknown tier, Unknown CPU manufacturer and
    /// zero memory when no system spec is available.
    /// </summary>
    private BattlestarClientInfo GetClientInfo(IHardwareTierProvider.HardwareTierAssessment hardwareTierAssessment,
        SystemSpec? systemSpec)
    {
        // Defaults come from the proto message's descriptions.
        var machineTier = BattlestarClientInfo.Types.BattlestarMachineTier.Unknown;
        var cpuManufacturer = BattlestarClientInfo.Types.CpuManufacturer.Unknown;
        var systemMemoryBytes = 0L;

        // With a spec present, memory is converted from megabytes with long arithmetic, for
        // example 16384 MB gives 17,179,869,184 bytes. This avoids overflowing int.
        if (systemSpec != null)
        {
            // Machine tier
            machineTier = ConvertMachineTier(MachineTierAssessor.Assess(
                hardwareTierAssessment, systemSpec).MachineTier);

            // CPU manufacturer
            cpuManufacturer = ConvertCpuManufacturer(systemSpec.CpuManufacturer);

            // Memory information
            systemMemoryBytes = systemSpec.SystemMemoryMb * 1024L * 1024L;
        }
        else
        {
            _log.Warn($"GetClientInfo: Empty system spec, tier and CPU manufacturer unknown.");
        }

        // Construct the client info message
        return new BattlestarClientInfo
        {
            BuildVersion = _battlestarEnvironment.VersionCode,
            BuildType = _battlestarEnvironment.VersionType,
            BattlestarMachineTier = machineTier,
            OmahaChannel = _battlestarEnvironment.OmahaChannel.ToString(),
            CpuManufacturer = cpuManufacturer,
            SystemPhysicalMemoryBytes = systemMemoryBytes,
        };
    }

    /// <summary>
    /// Maps each known hardware tier one to one, and logs a warning and returns Unknown for any
    /// other value.
    /// </summary>
    private static BattlestarClientInfo.Types.BattlestarMachineTier ConvertMachineTier(Tier tier)
    {
        switch (tier)
        {
            case Tier.Unknown:
                return BattlestarClientInfo.Types.BattlestarMachineTier.Unknown;
            case Tier.Low:
                return BattlestarClientInfo.Types.BattlestarMachineTier.Low;
            case Tier.Modest:
                return BattlestarClientInfo.Types.BattlestarMachineTier.Modest;
            case Tier.Good:
                return BattlestarClientInfo.Types.BattlestarMachineTier.Good;
            case Tier.High:
                return BattlestarClientInfo.Types.BattlestarMachineTier.High;
            default:
                // Treat all other types as "Unknown".
                _log.Warn($"Unknown MachineTier: {tier}.");
                return BattlestarClientInfo.Types.BattlestarMachineTier.Unknown;
        }
    }

    /// <summary>
    /// Maps Intel and AMD one to one, and logs a warning and returns Unknown for any other
    /// manufacturer.
    /// </summary>
    private static BattlestarClientInfo.Types.CpuManufacturer
        ConvertCpuManufacturer(CpuManufacturer manufacturer)
    {
        switch (manufacturer)
        {
            case CpuManufacturer.Unknown:
                return BattlestarClientInfo.Types.CpuManufacturer.Unknown;
            case CpuManufacturer.Intel:
                return BattlestarClientInfo.Types.CpuManufacturer.Intel;
            case CpuManufacturer.Amd:
                return BattlestarClientInfo.Types.CpuManufacturer.Amd;
            default:
                // Treat all others as Unknown.
                _log.Warn($"Unknown CpuManufacturer: {manufacturer}.");
                return BattlestarClientInfo.Types.CpuManufacturer.Unknown;
        }
    }
}
