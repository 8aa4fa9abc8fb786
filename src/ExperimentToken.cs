/*
 * Enumerates experiment token kinds: Default is zero, Installer is one.
 */
namespace Google.Play.Games.Service.Phenotype {
  public enum ExperimentToken {
    Default = 0,
    Installer = 1
  }
}
