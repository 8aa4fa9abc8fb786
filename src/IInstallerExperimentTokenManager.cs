namespace Google.Play.Games.Service.Phenotype {
  using System;
  using Google.Play.Games.Metrics;

  /// <summary>
  /// Updates whether our Phenotype forced experiment token is currently active or not based on the current value
  /// of the Installer Experiment token.
  /// </summary>
  public interface IInstallerExperimentTokenManager {
    /// <summary>
    /// tokenTtl bounds how long the forced experiment token stays active after it is set.
    /// </summary>
    void UpdateToken(IRecorderState recorderState, TimeSpan tokenTtl);
  }
}
