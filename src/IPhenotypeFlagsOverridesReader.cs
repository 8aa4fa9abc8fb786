/*
 * Declares reading flag override text from a path, given a recorder logger.
 */
namespace Google.Play.Games.Service.Phenotype {
  using Google.Play.Games.Metrics;

  public interface IPhenotypeFlagsOverridesReader {
    string Read(string flagsOverridePath, IRecorderLogger recorderLogger);
  }
}
