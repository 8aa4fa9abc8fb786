/*
 * Immutable holder pairing a stored flag snapshot with its optional client sync time and up to two
 * optional override feature sets, one from settings and one from a file. Only the snapshot is
 * required; the debug view model reads all four values.
 */
using System;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

#nullable enable

namespace Google.Play.Games.Service.Phenotype
{
    public sealed class FlagsOnDiskSnapshot
    {
        public FlagsOnDiskSnapshot(ExperimentFlagSnapshot snapshot, DateTimeOffset? clientSyncTime,
            ExperimentFlagSnapshot.Types.Features? overrideFeatures = null,
            ExperimentFlagSnapshot.Types.Features? overrideFeaturesFromFile = null)
        {
            Snapshot = Require.NotNull(snapshot);
            ClientSyncTime = clientSyncTime;
            OverrideFeatures = overrideFeatures;
            OverrideFeaturesFromFile = overrideFeaturesFromFile;
        }

        public ExperimentFlagSnapshot Snapshot { get; }
        public DateTimeOffset? ClientSyncTime { get; }
        public ExperimentFlagSnapshot.Types.Features? OverrideFeatures { get; }
        public ExperimentFlagSnapshot.Types.Features? OverrideFeaturesFromFile { get; }
    }
}
