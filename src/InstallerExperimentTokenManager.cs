/*
 * Reads installer experiment data once from the local machine registry and caches it. On each
 * UpdateToken call, it either hands the experiment token to the metrics recorder state or, once
 * the token has outlived the given lifetime, clears it and deletes the registry key in the
 * background. After the first call, later calls only re-check the age. Missing or unparsable
 * registry data yields an empty message with no token, so nothing is set.
 */
using System;
using System.Threading.Tasks;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Microsoft.Win32;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// Helper to handle Phenotype use cases for the installer.
    /// </summary>
    /// <remarks>
    /// Although it's technically safe to call <see cref="UpdateToken"/> from different threads, because there's only
    /// one notification it makes sense to call this from a single thread only.
    /// </remarks>
    public class InstallerExperimentTokenManager : IInstallerExperimentTokenManager
    {
        private const string InstallExpDataKey = "InstallExpData";
        /// <summary>
        /// Dataset id passed to the recorder state with every set or clear of the token.
        /// </summary>
        private const int ConfigurationDatasetIdPhenotypeLib = 1;

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IRegistryUtils _registryUtils;
        private readonly IClock _clock;
        private readonly string _installerExpDataRegistryKeyPath;
        /// <summary>
        /// Null until the first UpdateToken call; afterwards it holds the parsed data, whose token
        /// is emptied in place once expired.
        /// </summary>
        private BattlestarInstallerExperimentData? _expDataCache;

        public InstallerExperimentTokenManager(IBattlestarEnvironment battlestarEnvironment,
            IRegistryUtils registryUtils, IClock clock)
        {
            Require.NotNull(battlestarEnvironment);
            _registryUtils = Require.NotNull(registryUtils);
            _clock = Require.NotNull(clock);
            _installerExpDataRegistryKeyPath =
                $"SOFTWARE\\Google\\{battlestarEnvironment.ProductName}\\{InstallExpDataKey}";
        }

        public void UpdateToken(IRecorderState recorderState, TimeSpan tokenTtl)
        {
            // Captured before the cache is filled so the rest of the method can tell the first
            // call from later ones.
            bool expDataCacheIsNew = _expDataCache is null;
            _expDataCache ??= ReadBattlestarInstallerExperimentData();
            BattlestarInstallerExperimentData? expData = _expDataCache;
            // An absent or empty token ends the call. Because expiry empties the cached token,
            // every call after a purge returns here.
            if (expData?.ExperimentToken is not { Length: > 0 })
            {
                return;
            }

            // Age is measured from the client snapshot time in Unix milliseconds; for example, a
            // snapshot 2 hours old with a 24-hour TTL is still within its lifetime.
            TimeSpan tokenAge = _clock.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(expData.ClientSnapshotTimestampMs);
            if (tokenAge < tokenTtl)
            {
                // Only the first call sets the token; later calls within the TTL leave the
                // recorder state unchanged.
                if (expDataCacheIsNew)
                {
                    // Don't spam logs - only update the token on the first check
                    _log.Info($"Setting token with age {tokenAge}");
                    recorderState.SetExperimentToken(
                        ConfigurationDatasetIdPhenotypeLib, expData.ExperimentToken.ToByteArray());
                }
                return;
            }

            _expDataCache.ExperimentToken = Google.Protobuf.ByteString.Empty;
            // On the first call the token was never set, so there is nothing to clear.
            if (!expDataCacheIsNew)
            {
                recorderState.ClearExperimentToken(ConfigurationDatasetIdPhenotypeLib);
            }
            _log.Info($"Purging expired token with age {tokenAge}");
            // Deletion runs off the calling thread and is added to BackgroundOperations. A failure
            // is only logged, since the in-memory token is already cleared either way.
            BackgroundOperations.Add(Task.Run(() =>
            {
                try
                {
                    _registryUtils.DeleteSubKey(_installerExpDataRegistryKeyPath, true, RegistryHive.LocalMachine);
                }
                catch (Exception e)
                {
                    _log.Warn($"Failed to purge token: {e:full}");
                }
            }));
        }

        private BattlestarInstallerExperimentData ReadBattlestarInstallerExperimentData()
        {
            object? storedData = _registryUtils.GetRegistryValue(
                _installerExpDataRegistryKeyPath, null, null, RegistryHive.LocalMachine);
            // A missing value, or one that is not a byte array, gives an empty message rather than
            // null, so the cache is always filled after the first call.
            if (storedData is not byte[] storedDataBytes)
            {
                return new BattlestarInstallerExperimentData();
            }

            try
            {
                return BattlestarInstallerExperimentData.Parser.ParseFrom(storedDataBytes);
            }
            catch (Exception e)
            {
                _log.Warn($"Cannot parse data: {e:full}");
                return new BattlestarInstallerExperimentData();
            }
        }
    }
}
