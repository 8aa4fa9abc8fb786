/*
 * Declares asynchronous loading and saving of ApplicationProperties, plus a nested factory that
 * builds storage from a recorder logger.
 */
namespace Google.Play.Games.Service.Phenotype {
  using System.Threading.Tasks;
  using Google.Hpe.Shared.V1;
  using Google.Play.Games.Metrics;

  // Injectable factory over a plain proto store for ApplicationProperties.
  public interface IApplicationPropertiesStorage {
    Task<ApplicationProperties> LoadAsync();
    Task SaveAsync(ApplicationProperties applicationProperties);

    /// <summary>
    /// The logger is supplied per created instance.
    /// </summary>
    public interface IFactory {
      IApplicationPropertiesStorage Create(IRecorderLogger recorderLogger);
    }
  }
}
