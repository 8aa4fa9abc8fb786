using System.Threading.Tasks;

namespace Google.Play.Games.Service.Phenotype;

public partial class PhenotypeModule
{
    /// <summary>
    /// Shuts the library down off the caller's thread, since the native call blocks.
    /// </summary>
    private Task ShutDownLibraryAsync()
    {
        _log.Info($"shutting down Phenotype library");
        return Task.Run(_phenotypeLibrary.ShutDown);
    }
}
