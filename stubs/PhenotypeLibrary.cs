// Stand-in for the native Phenotype library (Google.Play.Games.Phenotype), which syncs flags with a
// flags server. Here the database file given to Initialize holds the last sync time and the
// snapshot; the "server" is a protobuf-JSON ExperimentFlagSnapshot file named by the
// PHENOTYPE_SERVER_SNAPSHOT environment variable.
using System;
using System.IO;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Metrics;
using Google.Protobuf;

namespace Google.Play.Games.Phenotype
{
    public delegate void EventCallback(int eventCode, byte[]? phenotypeDetailBytes);

    public delegate void SyncStatusCallback(bool success);

    public interface IPhenotypeLibrary
    {
        bool Initialize(string phenotypeBinFilename, string phenotypeDbPath, BattlestarClientInfo battlestarClientInfo,
            ApplicationProperties applicationProperties, EventCallback eventCallback);
        byte[] GetExperimentState();
        DateTimeOffset? GetLastSyncTime();
        bool SyncNowIfStale(SyncStatusCallback syncStatusCallback);
        void UpdateApplicationPropertiesAndSyncNow(ApplicationProperties applicationProperties,
            SyncStatusCallback syncStatusCallback);
        bool EnableDebugPeriodicSyncs();
        bool DebugCorruptDatabaseFile();
        void ShutDown();
    }

    /// <summary>
    /// Where the native entry points would be; here it only names the server snapshot file.
    /// </summary>
    public class PhenotypeInterop(string? serverSnapshotPath = null)
    {
        public const string ServerSnapshotVariable = "PHENOTYPE_SERVER_SNAPSHOT";

        public string? ServerSnapshotPath { get; } =
            serverSnapshotPath ?? Environment.GetEnvironmentVariable(ServerSnapshotVariable);
    }

    public class PhenotypeLibrary(PhenotypeInterop interop) : IPhenotypeLibrary
    {
        private readonly object _mutex = new();
        private string? _dbPath;
        private EventCallback? _eventCallback;
        private bool _syncedThisInstance;

        public ApplicationProperties? ApplicationProperties { get; private set; }

        public bool Initialize(string phenotypeBinFilename, string phenotypeDbPath,
            BattlestarClientInfo battlestarClientInfo, ApplicationProperties applicationProperties,
            EventCallback eventCallback)
        {
            lock (_mutex)
            {
                _dbPath = phenotypeDbPath;
                _eventCallback = eventCallback;
                ApplicationProperties = applicationProperties.Clone();
                return true;
            }
        }

        public byte[] GetExperimentState()
        {
            _eventCallback?.Invoke((int)BattlestarEventCode.HistogramFlagGetFlagRead, null);
            return ReadDatabase().Snapshot.ToByteArray();
        }

        public DateTimeOffset? GetLastSyncTime() => ReadDatabase().LastSyncTime;

        public bool SyncNowIfStale(SyncStatusCallback syncStatusCallback)
        {
            if (_dbPath == null) return false;
            Task.Run(() => syncStatusCallback(Sync()));
            return true;
        }

        public void UpdateApplicationPropertiesAndSyncNow(ApplicationProperties applicationProperties,
            SyncStatusCallback syncStatusCallback)
        {
            lock (_mutex) ApplicationProperties = applicationProperties.Clone();
            SyncNowIfStale(syncStatusCallback);
        }

        public bool EnableDebugPeriodicSyncs() => Sync();

        public bool DebugCorruptDatabaseFile()
        {
            lock (_mutex)
            {
                if (_dbPath == null) return false;
                File.WriteAllBytes(_dbPath, [0xFF, 0xFF, 0xFF]);
                return true;
            }
        }

        public void ShutDown()
        {
            lock (_mutex) _dbPath = null;
        }

        /// <summary>
        /// Reads the server's snapshot, stamps it and stores it; false when it can't be read.
        /// </summary>
        private bool Sync()
        {
            ExperimentFlagSnapshot snapshot;
            var now = DateTimeOffset.UtcNow;
            lock (_mutex)
            {
                if (_dbPath == null) return false;
                try
                {
                    snapshot = DefaultSnapshot();
                    snapshot.MergeFrom(ExperimentFlagSnapshot.Parser.ParseJson(File.ReadAllText(interop.ServerSnapshotPath!)));
                }
                catch (Exception)
                {
                    return false;
                }

                snapshot.ServerTimestamp = now.ToUnixTimeSeconds();
                snapshot.SyncedThisInstance = true;
                _syncedThisInstance = true;
                File.WriteAllBytes(_dbPath, [.. BitConverter.GetBytes(now.ToUnixTimeMilliseconds()), .. snapshot.ToByteArray()]);
            }

            var details = new PhenotypeDetails
            {
                FlagsCheckoutDetails = new PhenotypeDetails.Types.FlagsCheckoutDetails
                {
                    LatestOnDiskSnapshot = new PhenotypeDetails.Types.FlagsCheckoutDetails.Types.SnapshotDetails
                    {
                        ServerTimestampSec = (ulong)snapshot.ServerTimestamp,
                        SyncedThisInstance = true
                    }
                }
            };
            _eventCallback?.Invoke((int)BattlestarEventCode.PhenotypeLibrarySyncFinished, details.ToByteArray());
            return true;
        }

        private (ExperimentFlagSnapshot Snapshot, DateTimeOffset? LastSyncTime) ReadDatabase()
        {
            lock (_mutex)
            {
                try
                {
                    var bytes = File.ReadAllBytes(_dbPath!);
                    var snapshot = ExperimentFlagSnapshot.Parser.ParseFrom(bytes.AsSpan(sizeof(long)));
                    if (snapshot.HasSyncedThisInstance) snapshot.SyncedThisInstance = _syncedThisInstance;
                    return (snapshot, DateTimeOffset.FromUnixTimeMilliseconds(BitConverter.ToInt64(bytes)));
                }
                catch (Exception)
                {
                    return (DefaultSnapshot(), null);
                }
            }
        }

        private static ExperimentFlagSnapshot DefaultSnapshot() => new()
        {
            Features = new ExperimentFlagSnapshot.Types.Features
            {
                SidebarFeature = new ExperimentFlagSnapshot.Types.Features.Types.SidebarFeature(),
                RecorderFeature = new ExperimentFlagSnapshot.Types.Features.Types.RecorderFeature()
            }
        };
    }
}
