namespace Google.Hpe.Service.Phenotype {
  using Google.Play.Games.Metrics;

  public static class FlagsCheckoutDetailsExtensions {
    /// <summary>
    /// True when the latest snapshot on disk differs from the committed one in its flags or its
    /// experiment token.
    /// </summary>
    public static bool IsNewSnapshotWithDifferencesAvailable(
        this PhenotypeDetails.Types.FlagsCheckoutDetails details) =>
        details.LatestFlagsDiffer || details.LatestExperimentTokenDiffers;
  }
}
