/*
 * Stores an ApplicationProperties protobuf message as one file and loads it back. The nested
 * factory builds the file path from the environment's local app data folder and a fixed file name,
 * and each storage instance reads and writes only that path. Loading gives an empty message, not
 * an exception, when the file is missing or cannot be read or parsed, so callers always get a
 * usable value. Saving replaces the whole file with the message's serialized bytes.
 */
namespace Google.Play.Games.Service.Phenotype {
  using System;
  using System.IO;
  using System.Threading.Tasks;
  using Google.Hpe.Shared.V1;
  using Google.Hpe.Utils;
  using Google.Play.Games.Logging;
  using Google.Play.Games.Metrics;
  using Google.Play.Games.Service.BattlestarEnvironment.API;
  using Google.Protobuf;

  // A plain proto file store for ApplicationProperties in the service's local app data folder.
  public class ApplicationPropertiesStorage : IApplicationPropertiesStorage {
    private const string FileName = "application_properties.pb";
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly string _filePath;

    public ApplicationPropertiesStorage(string filePath) {
      _filePath = Require.NotNull(filePath);
    }

    /// <summary>
    /// New properties when the file is missing or does not parse.
    /// </summary>
    public async Task<ApplicationProperties> LoadAsync() {
      // A missing file is logged as info and a failed read as a warning, but both give a fresh,
      // empty message.
      if (!File.Exists(_filePath)) {
        _log.Info($"no application properties stored at {_filePath}");
        return new ApplicationProperties();
      }

      try {
        // The whole file is read before parsing, and the catch covers both the read and the parse.
        return ApplicationProperties.Parser.ParseFrom(await File.ReadAllBytesAsync(_filePath));
      } catch (Exception e) {
        _log.Warn($"Unable to read application properties at {_filePath}: {e}");
        return new ApplicationProperties();
      }
    }

    /// <summary>
    /// File.WriteAllBytesAsync does not create the folder, so LocalAppDataDir must already exist
    /// when this runs.
    /// </summary>
    public Task SaveAsync(ApplicationProperties applicationProperties) =>
        File.WriteAllBytesAsync(_filePath, applicationProperties.ToByteArray());

    public class Factory : IApplicationPropertiesStorage.IFactory {
      private readonly IBattlestarEnvironment _battlestarEnvironment;

      public Factory(IBattlestarEnvironment battlestarEnvironment) {
        _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
      }

      /// <summary>
      /// Every storage created here points at the same file, so an instance made later reads what
      /// an earlier one saved. For example, with --data D the path is D plus
      /// application_properties.pb.
      /// </summary>
      public IApplicationPropertiesStorage Create(IRecorderLogger recorderLogger) =>
          new ApplicationPropertiesStorage(Path.Combine(_battlestarEnvironment.LocalAppDataDir, FileName));
    }
  }
}
