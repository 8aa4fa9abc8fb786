/*
 * Declares an override layer for experiment flags that tracks forced experiment tags and applies
 * flag overrides to in-memory features or on-disk snapshots, and forced tags to application
 * properties.
 */
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.UI;

namespace Google.Play.Games.Service.Phenotype {
  public interface IPhenotypeFlagsOverrides {
    bool HasOverrides { get; }
    bool HasAnyForcedExperimentTags { get; }
    bool HasForcedExperimentTags(params string[] tags);
    bool WasLaunchedWithOverrides { get; }

    /// <summary>
    /// Receives the dialog service and recorder logger the layer works with.
    /// </summary>
    void Initialize(IDialogService dialogServiceRef, IRecorderLogger recorderLogger);
    void AddExperimentTags(params string[] tags);
    void RemoveExperimentTags(params string[] tags);
    void MaybeApplyFlagOverrides(ExperimentFlagSnapshot.Types.Features features);
    /// <summary>
    /// Unlike the features overload, this one returns a snapshot.
    /// </summary>
    FlagsOnDiskSnapshot MaybeApplyFlagOverrides(FlagsOnDiskSnapshot snapshot);
    ApplicationProperties MaybeApplyForcedExperimentTags(ApplicationProperties applicationProperties);
  }
}
