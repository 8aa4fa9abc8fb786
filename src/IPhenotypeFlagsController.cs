namespace Google.Play.Games.Service.Phenotype {
  using System;
  using System.Threading;
  using System.Threading.Tasks;
  using Google.Hpe.Shared.V1;
  using Google.Play.Games.Metrics;

  // All the functions we want to provide to the rest of PG.
  public interface IPhenotypeFlagsController {
    /// <summary>
    /// Our current set of flag values in memory.
    /// </summary>
    ExperimentFlagSnapshot.Types.Features Flags { get; }

    /// <summary>
    /// Installer Experiment Token (current value or empty string if not available)
    /// </summary>
    string ExperimentToken { get; }

    /// <summary>
    /// Hash of server set triggers this application is eligible for (or empty string if not available)
    /// </summary>
    string ServerTriggerToken { get; }

    /// <summary>
    /// Raised after Flags holds new values; handlers should read Flags again instead of caching it.
    /// </summary>
    event EventHandler OnFlagsRefreshed;

    /// <summary>
    /// Ask, in the background, that we refresh flag state.
    /// </summary>
    void Refresh();

    /// <summary>
    /// An opportunistic attempt to wait until the first initial sync attempt //or// the calling //
    /// cancellation token indicates it is time to give up.
    /// The outcome reflects how far that initial sync actually got.
    /// </summary>
    Task<IPhenotypeModule.InitialSyncAttemptOutcome> BestEffortWaitForInitialSyncAsync(
        CancellationToken cancellationToken);

    // The set of flag states we can choose to checkout
    PhenotypeDetails.Types.FlagsCheckoutDetails GetFlagsCheckoutDetails();
  }
}
