// One short test a job (../shared/jobs.md), through the module joined as the example joins it.
using Google.Hpe.Service.Accounts;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Metrics;
using Google.Play.Games.Phenotype;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.Phenotype;
using Outcome = Google.Play.Games.Service.Phenotype.IPhenotypeModule.InitialSyncAttemptOutcome;
using UseSite = Google.Play.Games.Service.Phenotype.IPhenotypeModule.SnapshotUseSite;

namespace Phenotype.Tests;

/// <summary>
/// Each test builds its own Host over a fresh folder, and most start it before acting on the
/// controller, the flags controller or the recorder it records into.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task StartUp_InitialisesLibrarySyncsAndFillsProperties()
    {
        var dir = Directory.CreateTempSubdirectory("phenotype").FullName;
        // The environment variable is process-wide; it points the production constructor's own
        // library at the server.json that the host writes into the same dir.
        System.Environment.SetEnvironmentVariable(PhenotypeInterop.ServerSnapshotVariable, Path.Combine(dir, "server.json"));
        await using var host = new Host(dir, productionConstructor: true);
        // Set before starting, so the persisted properties are expected to hold exactly ["cl-1"].
        host.StartupPath.SetActiveFlagVersions("cl-1");

        var flags = await host.StartFlagsControllerAsync();

        // The initial sync already completed inside StartFlagsControllerAsync; asking again is
        // expected to give the same outcome.
        Assert.Equal(Outcome.FinishedFreshSnapshot, await flags.BestEffortWaitForInitialSyncAsync(CancellationToken.None));

        Assert.Contains($"event {BattlestarEventCode.BssPhenotypeSyncNowIfStaleFunctionCheckInitiate}", host.Recorder.Lines);
        Assert.Contains(host.Recorder.Lines, l => l.StartsWith($"event {BattlestarEventCode.PhenotypeLibrarySyncFinished} {{ \"phenotypeDetails\""));
        Assert.True(host.Recorder.HighFrequencyCounts[BattlestarEventCode.HistogramFlagGetFlagRead] > 0);
        // A new storage over the same environment reads what was persisted rather than any copy
        // held in memory.
        var stored = await new ApplicationPropertiesStorage.Factory(host.Environment).Create(host.Recorder).LoadAsync();
        Assert.Equal(System.Environment.ProcessorCount, stored.CpuCount);
        Assert.Equal(["cl-1"], stored.StartupPathFlagCls);
        Assert.NotEqual(MachineTier.Unknown, stored.MachineTier);
    }

    /// <summary>
    /// Expects the snapshot committed at the first checkout to stay pinned while any checkout is
    /// outstanding, even after a newer one syncs.
    /// </summary>
    [Fact]
    public async Task CheckOut_PinsCommittedSnapshotUntilLastCheckIn()
    {
        await using var host = new Host(flagsController: false);
        await host.StartAsync();
        UseSite? soleUseSite = null;
        // Records which use site the module reports once it is the only checkout left.
        host.Module.OnSoleUseSite += (_, args) => soleUseSite = args.UseSite;

        var first = host.Controller.CheckOutFlagsSnapshot(UseSite.Client);
        host.ServeAndSync("""{"serverTriggerToken": "trigger-2"}""");
        var second = host.Controller.CheckOutFlagsSnapshot(UseSite.AppSession);
        Assert.Equal("trigger-1", second.Snapshot.ServerTriggerToken);
        // Index 0 holds the server snapshot's token; the base64 form is compared as written in
        // ServerJson.
        Assert.Equal("dG9rZW4tYQ==", Convert.ToBase64String(host.Recorder.ExperimentTokens[0]));
        Assert.Equal("cookie-1", host.Recorder.ZwiebackCookie);
        Assert.Contains(host.Recorder.Lines, l => l.StartsWith($"event {BattlestarEventCode.BssPhenotypeMaybeCommittedFlagsCheckedOut} {{ \"phenotypeDetails\""));

        first.CheckIn();
        // After the Client checkout is checked in, the AppSession checkout is the only one left.
        Assert.Equal(UseSite.AppSession, soleUseSite);
        second.CheckIn();
        // With both checked in, a new checkout is expected to pick up the synced "trigger-2"
        // snapshot.
        Assert.Equal("trigger-2", host.Controller.CheckOutFlagsSnapshot(UseSite.Client).Snapshot.ServerTriggerToken);
    }

    [Fact]
    public async Task CheckoutDetails_TellLatestFromCommitted()
    {
        await using var host = new Host();
        var flags = await host.StartFlagsControllerAsync();
        // The new snapshot carries a different TTL and no experiment token, so both its flags and
        // its token differ from the committed one.
        host.ServeAndSync("""{"features": {"recorderFeature": {"installerExperimentTokenTtlDays": 5}}}""");

        var details = flags.GetFlagsCheckoutDetails();
        Assert.True(details.LatestFlagsDiffer);
        Assert.True(details.LatestExperimentTokenDiffers);
        Assert.True(details.CommittedSnapshot.HasServerTimestampSec);
        // The flags controller and the controller are expected to return equal details.
        Assert.Equal(details, host.Controller.GetFlagsCheckoutDetails());
    }

    [Fact]
    public async Task ApplicationProperties_SavedAndForwardedOnceSyncsStarted()
    {
        await using var host = new Host();
        await host.StartAsync();

        // Properties and active flag versions are changed before processing, so a single
        // ProcessAllStateChangesAsync call must save and forward both.
        host.Controller.UpdateApplicationProperties(GraphicsApiType.Vulkan, HypervisorType.HyperV, MachineTier.High);
        host.StartupPath.SetActiveFlagVersions("cl-2");
        Assert.True(await host.TestInterface.ProcessAllStateChangesAsync());

        var stored = await new ApplicationPropertiesStorage.Factory(host.Environment).Create(host.Recorder).LoadAsync();
        Assert.Equal(MachineTier.High, stored.MachineTier);
        Assert.Equal(["cl-2"], stored.StartupPathFlagCls);
        Assert.Equal(stored, host.Library.ApplicationProperties);
    }

    [Fact]
    public async Task Onboarding_StartsPeriodicSyncsThatResendProperties()
    {
        // On the Dev channel, until onboarding the initial sync outcome is NotAvailable and
        // property changes are not forwarded; the library keeps GraphicsApiType.Unknown.
        await using var host = new Host(channel: OmahaChannel.Dev);
        var accounts = new AccountsModule();
        // The onboarding module is activated before the host starts, so it sees the account
        // onboard at 833.
        var onboarding = new OnboardingCompleteModule(accounts, host.Module);
        onboarding.Activate();
        Assert.Equal(Outcome.NotAvailable, await host.StartAsync());
        host.Controller.UpdateApplicationProperties(GraphicsApiType.Vulkan, HypervisorType.HyperV, MachineTier.Low);
        await host.TestInterface.ProcessAllStateChangesAsync();
        Assert.Equal(GraphicsApiType.Unknown, host.Library.ApplicationProperties!.GraphicsApiType);

        accounts.Onboard("account");
        await onboarding.WaitUntilOperationCompletedForTestingAsync();
        await host.TestInterface.ProcessAllStateChangesAsync();

        Assert.Equal(GraphicsApiType.Vulkan, host.Library.ApplicationProperties!.GraphicsApiType);
    }

    [Fact]
    public async Task FlagsController_ServesAndRefreshesFlags()
    {
        await using var host = new Host();
        var flags = await host.StartFlagsControllerAsync();
        Assert.True(flags.Flags.SidebarFeature.EnableSidebarCollapsibility);
        Assert.Equal("dG9rZW4tYQ==", flags.ExperimentToken);
        Assert.Equal("trigger-1", flags.ServerTriggerToken);
        var refreshed = 0;
        flags.OnFlagsRefreshed += (_, _) => refreshed++;

        // The open Client checkout holds the old snapshot, so the refresh is expected only once it
        // is checked in, and exactly once.
        var client = host.Controller.CheckOutFlagsSnapshot(UseSite.Client);
        host.ServeAndSync("""{"serverTriggerToken": "trigger-2"}""");
        client.CheckIn();

        Assert.Equal(1, refreshed);
        Assert.Equal("trigger-2", flags.ServerTriggerToken);
        // The new snapshot has no sidebar feature, so the flag reads false.
        Assert.False(flags.Flags.SidebarFeature.EnableSidebarCollapsibility);
        // The startup-path flags module is expected to receive the refreshed snapshot too.
        Assert.Equal("trigger-2", host.StartupPath.Snapshot!.ServerTriggerToken);
    }

    [Fact]
    public async Task Overrides_MergedOverEverySnapshotAndTagsSent()
    {
        // Settings supply a TTL of 9 that the server omits, the override file forces sidebar
        // collapsibility off over the server's true, and sets a tag and an environment variable.
        await using var host = new Host(settingsJson: """{"recorderFeature": {"installerExperimentTokenTtlDays": 9}}""",
            overrideFileJson: """{"ForcedFlags": {"sidebarFeature": {"enableSidebarCollapsibility": false}}, "ForcedExperimentTags": ["tag_a"], "EnvironmentVariableOverrides": {"PHENOTYPE_TEST_OVERRIDE": "on"}}""",
            server: """{"features": {"sidebarFeature": {"enableSidebarCollapsibility": true}}, "experimentToken": "dG9rZW4tYQ=="}""");
        var flags = await host.StartFlagsControllerAsync();

        Assert.Equal(9, flags.Flags.RecorderFeature.InstallerExperimentTokenTtlDays);
        Assert.False(flags.Flags.SidebarFeature.EnableSidebarCollapsibility);
        Assert.True(host.Module.WasLaunchedWithOverrides);
        Assert.Equal("on", System.Environment.GetEnvironmentVariable("PHENOTYPE_TEST_OVERRIDE"));
        Assert.Equal(["tag_a"], host.Library.ApplicationProperties!.ForcedExperimentTags);
        Assert.True(host.Recorder.SessionInvariants.Phenotype.OverridesApplied);
        // With overrides applied, no experiment token is expected to reach the recorder.
        Assert.Empty(host.Recorder.ExperimentTokens);
    }

    [Fact]
    public async Task InstallerToken_SetWhileYoung()
    {
        await using var host = new Host(flagsController: false);
        // Two days is within the 30-day TTL in ServerJson, so the installer token counts as young.
        host.WriteInstallerData("installer", TimeSpan.FromDays(2));
        await host.StartAsync();
        host.Controller.CheckOutFlagsSnapshot(UseSite.Client);

        // Index 0 is the server's token, so the installer token is expected second, after the
        // checkout.
        Assert.Equal("installer", System.Text.Encoding.UTF8.GetString(host.Recorder.ExperimentTokens[1]));
    }

    [Fact]
    public async Task DebugScreen_ViewModelShowsSnapshotsAndRunsActions()
    {
        await using var host = new Host(settingsJson: """{"recorderFeature": {"installerExperimentTokenTtlDays": 9}}""");
        await host.StartFlagsControllerAsync();
        // The third argument is null!, so this test never uses whatever it stands for.
        var viewModel = new ExperimentFlagsDebugViewModel(host.DebugModel, host.Dialogs, null!);

        viewModel.UpdateSnapshotTextBlocks();
        Assert.Contains("Checkout - PhenotypeFlagsModule", viewModel.CommittedSnapshotSummaryText);
        Assert.Contains("Immediate sync attempt outcome: FinishedFreshSnapshot", viewModel.CommittedSnapshotSummaryText);
        Assert.StartsWith("PhenotypeFlagOverrideJson applied from settings:", viewModel.CommittedSnapshotFlagOverrideText);
        Assert.Contains("\"serverTriggerToken\": \"trigger-1\"", viewModel.CommittedSnapshotText);
        Assert.Equal("[same as committed snapshot]", viewModel.LatestSnapshotText);
        Assert.StartsWith("Server conductor timestamp:", viewModel.LatestSnapshotSummaryText);

        await viewModel.ForceSyncCommand.ExecuteAsync();
        // Force sync is expected to leave its button disabled afterwards.
        Assert.False(viewModel.ForceSyncEnabled);
        await viewModel.CorruptDatabaseFileCommand.ExecuteAsync();
        // Dialogs appear in the order the commands ran.
        Assert.Equal(["Force Sync Succeeded", "Corrupt Database File"], host.Dialogs.Shown.Select(d => d.Header));
        Assert.Equal("Corrupt database file: Succeeded", host.Dialogs.Shown[1].Body);
        // After the corruption, the snapshot on disk is expected to have lost its server
        // timestamp.
        Assert.False(host.DebugModel.GetLatestSnapshotOnDisk().Snapshot.HasServerTimestamp);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ShutDown_DisposesControllerAndShutsLibraryDown(bool endRecorderState)
    {
        await using var host = new Host();
        await host.StartFlagsControllerAsync();

        // Ending either the recorder state or the module itself is expected to invalidate the
        // controller and shut the library down, so a later sync request is refused.
        await (endRecorderState ? host.RecorderModule.RecorderState.EndAsync() : host.Module.EndAsync());

        Assert.True(host.Module.Controller.IsInvalidated);
        Assert.False(host.Library.SyncNowIfStale(_ => { }));
    }

    [Fact]
    public async Task FakeSnapshotForTest_ChecksInTheRealCheckout()
    {
        await using var host = new Host(flagsController: false);
        await host.StartAsync();
        var real = host.Controller.CheckOutFlagsSnapshot(UseSite.Client);
        var fake = new ExperimentFlagSnapshot { ServerTriggerToken = "fake" };

        // The copy shows the fake snapshot but still owns the real checkout.
        var copy = BattlestarFlagsCheckout.WithFakeSnapshotForTest(fake, real);
        Assert.Same(fake, copy.Snapshot);
        copy.CheckIn();

        // Checking in the copy checks in the real checkout, after which no snapshot is expected to
        // stay committed.
        Assert.Null(host.DebugModel.GetCommittedSnapshot());
    }
}
