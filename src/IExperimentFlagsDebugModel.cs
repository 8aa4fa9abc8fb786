/*
 * Declares debug queries over committed and latest on-disk flag snapshots and checkout history,
 * plus actions forcing a sync or corrupting the database file.
 */
namespace Google.Play.Games.Service.Phenotype {
  using System.Collections.Generic;

  //
  // Helpers to query/modify current flags stored on disk
  //
  public interface IExperimentFlagsDebugModel {
    FlagsOnDiskSnapshot GetCommittedSnapshot();
    FlagsOnDiskSnapshot GetLatestSnapshotOnDisk();
    List<FlagsCheckoutInfo> GetSortedCheckoutInfo();
    string GetImmediateSyncAttemptOutcome();
    bool ForceSync();
    bool DebugCorruptDatabaseFile();
  }
}
