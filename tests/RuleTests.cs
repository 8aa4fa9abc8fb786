// The rules, branches and error paths that the jobs rest on.
using System.Security.Cryptography;
using System.Text;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Metrics;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using Google.Protobuf;
using Microsoft.Win32;
using Outcome = Google.Play.Games.Service.Phenotype.IPhenotypeModule.InitialSyncAttemptOutcome;
using UseSite = Google.Play.Games.Service.Phenotype.IPhenotypeModule.SnapshotUseSite;

namespace Phenotype.Tests;

/// <summary>
/// Runs the phenotype module through a Host fixture and checks start-up sync outcomes, snapshot
/// checkout, flag overrides, installer experiment tokens, stored application properties and the
/// debug view model. It judges each case by returned outcomes, recorder event lines and the dialogs
/// shown. Several tests chain two hosts: the first starts and ends its module, and the second is
/// built over that host's directory, so its start sees what the first left behind. Failures are set
/// up by wrapping the library in SteeredLibrary, passing a throwing storage factory, omitting the
/// served JSON, or deleting files before a call.
/// </summary>
public class ImmediateSyncTests
{
    /// <summary>
    /// The first row has none of the enabling conditions and expects NotAvailable. Each other row
    /// turns on exactly one condition and expects a fresh snapshot: accepted terms on Canary,
    /// forced tags from the override file on Canary, or an earlier sync's directory on Dev.
    /// </summary>
    [Theory]
    [InlineData(OmahaChannel.Dev, false, false, false, Outcome.NotAvailable)]
    [InlineData(OmahaChannel.Canary, true, false, false, Outcome.FinishedFreshSnapshot)]
    [InlineData(OmahaChannel.Canary, false, true, false, Outcome.FinishedFreshSnapshot)]
    [InlineData(OmahaChannel.Dev, false, false, true, Outcome.FinishedFreshSnapshot)]
    public async Task AttemptedWhenChannelTermsTagsOrEarlierSyncAllow(OmahaChannel channel, bool tos, bool forcedTags,
        bool syncedBefore, Outcome expected)
    {
        // dir stays null unless an earlier sync is wanted; then the new host is built over the
        // earlier host's directory.
        string? dir = null;
        if (syncedBefore)
        {
            // Starting and then ending a first host leaves its stored state in earlier.Dir for the
            // second host to pick up.
            var earlier = new Host();
            await earlier.StartAsync();
            await earlier.Module.EndAsync();
            dir = earlier.Dir;
        }

        // When forcedTags is set, the host gets an override file that forces one tag; otherwise it
        // gets no override file.
        await using var host = new Host(dir, channel, tos, overrideFileJson: forcedTags ? """{"ForcedExperimentTags": ["tag_a"]}""" : null);

        Assert.Equal(expected, await host.StartAsync());
    }

    /// <summary>
    /// Each failure outcome is paired with the event code StartAsync is expected to record. The
    /// stale case comes from serving no JSON, and the other two come from steering the library.
    /// </summary>
    [Theory]
    [InlineData(Outcome.FinishedStaleSnapshot, BattlestarEventCode.BssPhenotypeSuccessSyncNowIfStaleForSnapshotResultStaleElapsedTimeMs)]
    [InlineData(Outcome.LibraryError, BattlestarEventCode.BssPhenotypeFailedSyncNowIfStaleInitCallFailure)]
    [InlineData(Outcome.TimedOut, BattlestarEventCode.BssPhenotypeFailedSyncNowIfStaleForSnapshotMaybeStaleTimedOutElapsedTimeMs)]
    public async Task FailedSyncsGiveTheirOutcome(Outcome expected, BattlestarEventCode recorded)
    {
        // Server JSON is withheld only for the stale row. RefuseSync and NeverCallBack are each
        // true only in their own row, and the 100 ms timeout keeps the TimedOut row short.
        await using var host = new Host(server: expected == Outcome.FinishedStaleSnapshot ? null : Host.ServerJson,
            steer: library => new SteeredLibrary(library)
            {
                RefuseSync = expected == Outcome.LibraryError, NeverCallBack = expected == Outcome.TimedOut
            },
            syncTimeout: TimeSpan.FromMilliseconds(100));

        Assert.Equal(expected, await host.StartAsync());
        // Lines are matched by prefix, so any text after the event code is ignored.
        Assert.Contains(host.Recorder.Lines, line => line.StartsWith($"event {recorded}"));
    }

    [Fact]
    public async Task EndingTheModuleCancelsTheWait()
    {
        // The library never calls back and the timeout is one minute, so the wait stays pending
        // until the module is ended.
        await using var host = new Host(steer: library => new SteeredLibrary(library) { NeverCallBack = true },
            syncTimeout: TimeSpan.FromMinutes(1));
        // Activation is done by hand rather than through StartAsync. Awaiting
        // WaitForActivationAsync makes sure activation has finished before EndAsync runs.
        host.RecorderModule.RecorderState.Activate(host.Recorder);
        host.Module.Activate();
        await host.Module.Controller.WaitForActivationAsync();

        await host.Module.EndAsync();

        // After the module has ended, the best-effort wait is expected to report Cancelled even
        // though its token was never cancelled, and a cancelled event should be recorded.
        Assert.Equal(Outcome.Cancelled, await host.Module.BestEffortWaitForInitialSyncAsync(CancellationToken.None));
        Assert.Contains(host.Recorder.Lines, line => line.StartsWith(
            $"event {BattlestarEventCode.BssPhenotypeFailedSyncNowIfStaleForSnapshotMaybeStaleCancelledElapsedTimeMs}"));
    }

    [Fact]
    public async Task FailedStartRecordsSimulatedCrash()
    {
        // Create always throws, so StartAsync is expected to rethrow the IOException and count
        // exactly one simulated crash.
        await using var host = new Host(storage: new ThrowingStorageFactory());

        await Assert.ThrowsAsync<IOException>(host.StartAsync);
        Assert.Equal(1, host.Delegates.SimulatedCrashCount);
    }

    /// <summary>
    /// Fails every Create call with an IOException.
    /// </summary>
    private sealed class ThrowingStorageFactory : IApplicationPropertiesStorage.IFactory
    {
        public IApplicationPropertiesStorage Create(IRecorderLogger recorderLogger) => throw new IOException("disk");
    }
}

/// <summary>
/// Covers snapshot checkout: when OnSoleUseSite fires, when the flags controller refreshes, and the
/// dev-environment override of sidebar collapsibility.
/// </summary>
public class CheckoutTests
{
    [Fact]
    public async Task SoleUseSiteNotRaisedForTheSiteCheckingOut()
    {
        await using var host = new Host(flagsController: false);
        await host.StartAsync();
        var raised = new List<UseSite>();
        host.Module.OnSoleUseSite += (_, args) => raised.Add(args.UseSite);

        // Two Client checkouts are held at once, and no event is expected while they stay out.
        // Checking in the first leaves Client as the only holder, which should raise OnSoleUseSite
        // exactly once.
        var first = host.Controller.CheckOutFlagsSnapshot(UseSite.Client);
        host.Controller.CheckOutFlagsSnapshot(UseSite.Client);
        Assert.Empty(raised);
        first.CheckIn();

        Assert.Equal([UseSite.Client], raised);
    }

    /// <summary>
    /// The first row serves the same JSON the host started with and expects no refresh. The second
    /// row changes a feature value and the experiment token and expects one refresh.
    /// </summary>
    [Theory]
    [InlineData(Host.ServerJson, 0)]
    [InlineData("""{"features": {"sidebarFeature": {"enableSidebarCollapsibility": true}, "recorderFeature": {"installerExperimentTokenTtlDays": 30}}, "experimentToken": "b3RoZXI="}""", 1)]
    public async Task FlagsControllerRefreshesOnlyWhenFlagsOrTokenDiffer(string served, int refreshes)
    {
        await using var host = new Host();
        var flags = await host.StartFlagsControllerAsync();
        var refreshed = 0;
        flags.OnFlagsRefreshed += (_, _) => refreshed++;

        // A Client checkout is taken before the sync, and the refresh count is read only after it
        // is checked in.
        var client = host.Controller.CheckOutFlagsSnapshot(UseSite.Client);
        host.ServeAndSync(served);
        client.CheckIn();

        Assert.Equal(refreshes, refreshed);
    }

    [Fact]
    public async Task DevEnvironmentForcesSidebarCollapsibilityOff()
    {
        // With dev set, the Client snapshot is expected to report EnableSidebarCollapsibility as
        // false.
        await using var host = new Host(dev: true, flagsController: false);
        await host.StartAsync();

        Assert.False(host.Controller.CheckOutFlagsSnapshot(UseSite.Client).Snapshot.Features.SidebarFeature.EnableSidebarCollapsibility);
    }
}

/// <summary>
/// Parses flag overrides from an internal setting string or from a file, plain or AES-encrypted. A
/// console dialog service captures any error dialogs.
/// </summary>
public class OverrideTests
{
    private readonly Recorder _recorder = new(TextWriter.Null);
    private readonly ConsoleDialogService _dialogs = new();

    /// <summary>
    /// Writes fileJson to a new temp file when it is given and passes a null path otherwise. It
    /// then initializes against this instance's dialogs and recorder, so each test inspects only
    /// its own dialogs.
    /// </summary>
    private PhenotypeFlagsOverrides Initialize(string? settingsJson, string? fileJson)
    {
        var path = fileJson == null ? null : Path.GetTempFileName();
        if (path != null) File.WriteAllText(path, fileJson);
        var overrides = new PhenotypeFlagsOverrides(new PhenotypeFlagsOverridesReaderUnencrypted(), settingsJson, path);
        overrides.Initialize(_dialogs, _recorder);
        return overrides;
    }

    /// <summary>
    /// Malformed JSON from either source is expected to show exactly one dialog, with a body
    /// starting with that source's message, and to leave HasOverrides false.
    /// </summary>
    [Theory]
    [InlineData("{not json", null, "Error parsing PhenotypeFlagOverrideJson internal setting")]
    [InlineData(null, "{not json", "Error parsing Phenotype flags overrides from file")]
    public void UnparsableJsonShowsDialogAndAppliesNothing(string? settingsJson, string? fileJson, string message)
    {
        var overrides = Initialize(settingsJson, fileJson);

        Assert.False(overrides.HasOverrides);
        Assert.StartsWith(message, Assert.Single(_dialogs.Shown).Body);
    }

    [Fact]
    public void FileWithOnlyFlagsForcesFlags()
    {
        // Only ForcedFlags is present, so the flag is set, no tags count as forced, and no dialog
        // is shown.
        var overrides = Initialize(null, """{"ForcedFlags":{"sidebarFeature":{"enableSidebarCollapsibility":true}}}""");
        var features = new ExperimentFlagSnapshot.Types.Features();
        overrides.MaybeApplyFlagOverrides(features);

        Assert.True(features.SidebarFeature.EnableSidebarCollapsibility);
        Assert.False(overrides.HasAnyForcedExperimentTags);
        Assert.Empty(_dialogs.Shown);
    }

    [Fact]
    public void FileWithOnlyTagsForcesTagsIntoProperties()
    {
        var overrides = Initialize(null, """{"ForcedExperimentTags":["tag_a"]}""");
        // The existing "stale" tag is expected to be replaced by the file's tag, not merged with
        // it.
        var properties = new ApplicationProperties { ForcedExperimentTags = { "stale" } };

        Assert.Equal(["tag_a"], overrides.MaybeApplyForcedExperimentTags(properties).ForcedExperimentTags);
        Assert.Empty(_dialogs.Shown);
    }

    [Fact]
    public async Task ForcedTagsDeleteTheStoredDatabase()
    {
        // A first host leaves a stored database behind. The second host forces a tag, serves no
        // JSON and has its server file deleted, so its sync can only finish stale.
        var earlier = new Host();
        await earlier.StartAsync();
        await earlier.Module.EndAsync();

        await using var host = new Host(earlier.Dir, server: null, overrideFileJson: """{"ForcedExperimentTags": ["tag_a"]}""");
        File.Delete(host.ServerPath);

        Assert.Equal(Outcome.FinishedStaleSnapshot, await host.StartAsync());
        // A snapshot on disk with no server timestamp is what the test treats as the stored
        // database having been deleted.
        Assert.False(host.DebugModel.GetLatestSnapshotOnDisk().Snapshot.HasServerTimestamp);
    }

    [Fact]
    public void EncryptedFileIsDecryptedWithTheKeyFile()
    {
        // Points the app data path at a temp directory that holds the key file. The overrides file
        // is written as a 16-byte IV followed by the AES-CBC ciphertext of the JSON, under a
        // random 32-byte key.
        var dir = Directory.CreateTempSubdirectory("phenotype").FullName;
        AppInfoShared.AppDataPathTools = new AppDataPathTools(dir);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(Path.Combine(dir, "phenotype_encryption_key"), key);
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(16);
        var path = Path.Combine(dir, "overrides.bin");
        File.WriteAllBytes(path, [.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes("""{"ForcedExperimentTags":["tag_e"]}"""), iv)]);

        // The encrypted reader is used here, not the unencrypted one used in Initialize.
        var overrides = new PhenotypeFlagsOverrides(new PhenotypeFlagsOverridesReader(), null, path);
        overrides.Initialize(_dialogs, _recorder);

        Assert.True(overrides.HasForcedExperimentTags("tag_e"));
    }
}

/// <summary>
/// Installer data is written through the host under the InstallExpData key, whose registry location
/// the host maps to a directory that KeyExists probes.
/// </summary>
public class InstallerTokenTests
{
    private readonly Host _host = new();
    private readonly Recorder _recorder = new(TextWriter.Null);

    private InstallerExperimentTokenManager Manager() => new(_host.Environment, _host.Registry, Clock.Instance);

    private bool KeyExists() =>
        Directory.Exists(_host.Registry.KeyDir("SOFTWARE\\Google\\Test\\InstallExpData", RegistryHive.LocalMachine));

    [Fact]
    public async Task ExpiredTokenIsClearedAndKeyDeleted()
    {
        // The two-day value passes a 30-day TTL, so recorder token 1 is set. Rerunning with a
        // one-day TTL is expected to clear the token and delete the key.
        _host.WriteInstallerData("installer", TimeSpan.FromDays(2));
        var manager = Manager();
        manager.UpdateToken(_recorder, TimeSpan.FromDays(30));
        Assert.True(_recorder.ExperimentTokens.ContainsKey(1));

        manager.UpdateToken(_recorder, TimeSpan.FromDays(1));
        // Key deletion runs as a background operation, so the test waits for all of them before
        // checking.
        await BackgroundOperations.WhenAllAsync();

        Assert.False(_recorder.ExperimentTokens.ContainsKey(1));
        Assert.False(KeyExists());
    }

    [Fact]
    public void UnreadableDataIsIgnored()
    {
        // The raw bytes replace the readable data, so the manager is expected to log nothing and
        // leave the key in place.
        _host.WriteInstallerData("", TimeSpan.Zero, raw: [0xFF, 0xFF]);

        Manager().UpdateToken(_recorder, TimeSpan.FromDays(30));

        Assert.Empty(_recorder.Lines);
        Assert.True(KeyExists());
    }
}

/// <summary>
/// Checks that properties set on one host persist and reach the library on the next host's start,
/// and that an unreadable file loads as defaults.
/// </summary>
public class ApplicationPropertiesTests
{
    [Fact]
    public async Task StoredPropertiesReachTheLibraryOnNextStart()
    {
        var earlier = new Host();
        await earlier.StartAsync();
        earlier.Controller.UpdateApplicationProperties(GraphicsApiType.Vulkan, HypervisorType.HyperV, MachineTier.High);
        // Draining state changes before EndAsync ensures the update is handled before the first
        // host stops.
        await earlier.TestInterface.ProcessAllStateChangesAsync();
        await earlier.Module.EndAsync();

        await using var host = new Host(earlier.Dir);
        await host.StartFlagsControllerAsync();

        Assert.Equal(GraphicsApiType.Vulkan, host.Library.ApplicationProperties!.GraphicsApiType);
    }

    [Fact]
    public async Task UnparsableFileLoadsNewProperties()
    {
        var path = Path.GetTempFileName();
        await File.WriteAllBytesAsync(path, [0xFF, 0xFF]);

        // An unparsable file is expected to load as a default ApplicationProperties instead of
        // throwing.
        Assert.Equal(new ApplicationProperties(), await new ApplicationPropertiesStorage(path).LoadAsync());
    }
}

public class DebugViewModelTests
{
    [Fact]
    public async Task MissingCommittedSnapshotAndFailedSync()
    {
        await using var host = new Host(flagsController: false);
        await host.StartAsync();
        // With the server file deleted, the committed snapshot text is expected to be a
        // placeholder, while the latest snapshot still shows its trigger token and a forced sync
        // fails with a dialog.
        File.Delete(host.ServerPath);
        var viewModel = new ExperimentFlagsDebugViewModel(host.DebugModel, host.Dialogs, null!);

        viewModel.UpdateSnapshotTextBlocks();
        Assert.Equal("[no committed snapshot]", viewModel.CommittedSnapshotText);
        Assert.Null(viewModel.CommittedSnapshotSummaryText);
        Assert.Contains("\"serverTriggerToken\": \"trigger-1\"", viewModel.LatestSnapshotText);

        await viewModel.ForceSyncCommand.ExecuteAsync();
        Assert.Equal("Force Sync Failed", Assert.Single(host.Dialogs.Shown).Header);
    }

    [Fact]
    public async Task DebugEntryPointsMissingShowUnavailable()
    {
        // With debug entry points missing, both commands are expected to show an Unavailable
        // dialog in call order, and ForceSyncEnabled stays true.
        await using var host = new Host(steer: library => new SteeredLibrary(library) { DebugEntryPointsMissing = true });
        await host.StartAsync();
        var viewModel = new ExperimentFlagsDebugViewModel(host.DebugModel, host.Dialogs, null!);

        await viewModel.ForceSyncCommand.ExecuteAsync();
        await viewModel.CorruptDatabaseFileCommand.ExecuteAsync();

        Assert.Equal(["Force Sync Unavailable", "Force Database Unavailable"], host.Dialogs.Shown.Select(d => d.Header));
        Assert.True(viewModel.ForceSyncEnabled);
    }
}
