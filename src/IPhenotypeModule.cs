namespace Google.Play.Games.Service.Phenotype {
  using System;
  using System.Threading;
  using System.Threading.Tasks;
  using Google.Play.Games.Metrics;
  using Google.Play.Games.Observables;
  using Google.Hpe.Scoping;
  using Google.Hpe.Shared.V1;

  // Experiment flags
  public interface IPhenotypeModule {

    //
    // Initial Sync
    //

    TimeSpan DefaultInitialSyncTimeout { get; }

    /// <summary>
    /// An opportunistic attempt to wait until the first initial sync attempt //or// the calling //
    /// cancellation token indicates it is time to give up.
    /// The outcome reflects how far that initial sync actually got.
    /// </summary>
    Task<InitialSyncAttemptOutcome> BestEffortWaitForInitialSyncAsync(CancellationToken cancellationToken);

    //
    // Starting periodic syncs
    //

    /// <summary>
    /// Ask the phenotype module to notionally begin ongoing syncs of its flags.
    ///
    /// The initial sync attempt outcome, if known, will be available by the time
    /// the callback is called.
    /// </summary>
    void StartPeriodicSyncs();

    //
    // Party crashing debugging
    //
    bool WasLaunchedWithOverrides { get; }

    //
    // events
    //
    event EventHandler<SoleUseSiteArgs> OnSoleUseSite;

    //
    // Show debug window
    //
    void ShowDebugScreen();

    //
    // Snapshot Module
    //
    Scoped<IPhenotypeController> Controller { get; }

    //
    // Flags Module
    //
    Scoped<IPhenotypeFlagsController> FlagsController { get; }

    //
    // InitialSyncAttemptOutcome
    //
    public enum InitialSyncAttemptOutcome {
      /// <summary>
      /// Unknown is 0, so an outcome that was never set reads as Unknown.
      /// </summary>
      Unknown = 0,
      NotAvailable = 1,
      FinishedFreshSnapshot = 2,
      FinishedStaleSnapshot = 3,
      LibraryError = 4,
      /// <summary>
      /// TimedOut and Cancelled mean the wait ended first; the sync itself may still finish later.
      /// </summary>
      TimedOut = 5,
      Cancelled = 6,
    }

    //
    // SnapshotUseSite
    //
    public enum SnapshotUseSite {
      /// <summary>
      /// Values have no explicit numbers, so reordering them changes their underlying values.
      /// </summary>
      KiwiEmulator, // aka environment's start game
      PhenotypeFlagsModule, // aka a GRPC client call
      AppSession, // the code in sessions that freeze the snapshot for network requests
      Client  // from within the client.
    }
  }

  // Module extension for tests
  public interface IPhenotypeModuleTestInterface : IPhenotypeModule {
    // force polling for changes
    Task<bool> ProcessAllStateChangesAsync();

    /// <summary>
    /// Lets tests read and change the ApplicationProperties that the module observes.
    /// </summary>
    IMutableProtoObservableTestInterface<ApplicationProperties> ApplicationProperties { get; }
  }
}
