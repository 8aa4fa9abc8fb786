// Joins the real classes and the stand-ins as the example does, in a folder of its own.
using Google.Hpe.Scoping;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Phenotype;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.StartupPathFlags;
using Google.Play.Games.Service.UI;
using Google.Protobuf;
using Microsoft.Win32;

namespace Phenotype.Tests;

/// <summary>
/// Builds one phenotype module over its own folder: the server snapshot file, the registry folder
/// and the override file all live under Dir. Tests create it with await using, so that DisposeAsync
/// ends the module, waits for background work and removes the folder.
/// </summary>
public sealed class Host : IAsyncDisposable
{
    /// <summary>
    /// Default server snapshot written to server.json. Later assertions compare against its
    /// "trigger-1" trigger token, "cookie-1" cookie, its experiment token, sidebar collapsibility
    /// true and the 30-day installer token TTL.
    /// </summary>
    public const string ServerJson =
        """{"features": {"sidebarFeature": {"enableSidebarCollapsibility": true}, "recorderFeature": {"installerExperimentTokenTtlDays": 30}}, "experimentToken": "dG9rZW4tYQ==", "zwiebackCookie": "cookie-1", "serverTriggerToken": "trigger-1"}""";

    /// <summary>
    /// A caller-given dir is reused as is; otherwise each host gets a fresh temporary subdirectory.
    /// </summary>
    public readonly string Dir;
    public readonly string ServerPath;
    /// <summary>
    /// The recorder writes to TextWriter.Null; tests read what it kept through Lines,
    /// ExperimentTokens and its counters.
    /// </summary>
    public readonly Recorder Recorder = new(TextWriter.Null);
    public readonly RecorderModule RecorderModule;
    public readonly ConsoleDialogService Dialogs = new();
    public readonly StartupPathFlagsModule StartupPath = new();
    public readonly HardwareInfoDelegates Delegates = new();
    public readonly FolderRegistryUtils Registry;
    public readonly BattlestarEnvironment Environment;
    public readonly PhenotypeLibrary Library;
    public readonly PhenotypeFlagsOverrides Overrides;
    public readonly PhenotypeModule Module;

    /// <summary>
    /// steer, syncTimeout and flagsController reach only the non-production constructor, so they
    /// are ignored when productionConstructor is true. A null server leaves no server.json at
    /// ServerPath.
    /// </summary>
    public Host(string? dir = null, OmahaChannel channel = OmahaChannel.Stable, bool tos = false, bool dev = false,
        string? settingsJson = null, string? overrideFileJson = null, string? server = ServerJson,
        Func<IPhenotypeLibrary, IPhenotypeLibrary>? steer = null, TimeSpan? syncTimeout = null,
        bool flagsController = true, IApplicationPropertiesStorage.IFactory? storage = null,
        IPhenotypeFlagsOverridesReader? reader = null, bool productionConstructor = false)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory("phenotype").FullName;
        ServerPath = Path.Combine(Dir, "server.json");
        if (server != null) File.WriteAllText(ServerPath, server);
        string? overridePath = null;
        // overridePath stays null unless an override file is given, and only then is the file
        // written and its path passed on.
        if (overrideFileJson != null) File.WriteAllText(overridePath = Path.Combine(Dir, "overrides.json"), overrideFileJson);
        RecorderModule = new RecorderModule(Recorder);
        // A key such as SOFTWARE\Google\X under LocalMachine maps to
        // Dir/registry/LocalMachine/SOFTWARE/Google/X.
        Registry = new FolderRegistryUtils(Path.Combine(Dir, "registry"));
        Environment = new BattlestarEnvironment("Test", Dir, Dir, channel, new BattlestarInstallerParams(tos), dev, "1", "test");
        Overrides = new PhenotypeFlagsOverrides(reader ?? new PhenotypeFlagsOverridesReaderUnencrypted(), settingsJson, overridePath);
        // Shares Registry with WriteInstallerData, so installer data written before StartAsync is
        // in the folder it reads.
        var installer = new InstallerExperimentTokenManager(Environment, Registry, Clock.Instance);
        // Library reads ServerPath, the file that ServeAndSync rewrites.
        Library = new PhenotypeLibrary(new PhenotypeInterop(ServerPath));
        storage ??= new ApplicationPropertiesStorage.Factory(Environment);
        // The production branch gets no library, clock or database path, so the module's library
        // is not Library; a test using it points PhenotypeInterop.ServerSnapshotVariable at this
        // Dir's server.json first. Otherwise steer wraps Library, and without steer Library itself
        // is used.
        Module = productionConstructor
            ? new PhenotypeModule(RecorderModule, Dialogs, new HardwareInfoModule(), Environment, new BssStartTime(DateTimeOffset.UtcNow),
                Overrides, storage, new HardwareTierProvider(), Delegates, StartupPath, installer)
            : new PhenotypeModule(RecorderModule, Dialogs, steer?.Invoke(Library) ?? Library, new HardwareInfoModule(), Environment,
                Clock.Instance, new BssStartTime(DateTimeOffset.UtcNow), PhenotypeModule.DefaultDatabaseFilePath, Overrides, storage,
                new HardwareTierProvider(), Delegates, StartupPath, installer, syncTimeout, flagsController);
    }

    /// <summary>
    /// Read only after StartAsync, once the module's controller is active.
    /// </summary>
    public IPhenotypeController Controller => Module.Controller.Value;
    /// <summary>
    /// DebugModel and TestInterface are the same Module seen through other interfaces.
    /// </summary>
    public IExperimentFlagsDebugModel DebugModel => Module;
    public IPhenotypeModuleTestInterface TestInterface => Module;

    /// <summary>
    /// Activates the recorder state, then the module, and waits, without cancellation, for the
    /// module's initial sync outcome.
    /// </summary>
    public async Task<IPhenotypeModule.InitialSyncAttemptOutcome> StartAsync()
    {
        RecorderModule.RecorderState.Activate(Recorder);
        Module.Activate();
        return await Module.BestEffortWaitForInitialSyncAsync(CancellationToken.None);
    }

    /// <summary>
    /// FlagsController.Value is read only after WaitForActivationAsync has completed.
    /// </summary>
    public async Task<IPhenotypeFlagsController> StartFlagsControllerAsync()
    {
        await StartAsync();
        await Module.FlagsController.WaitForActivationAsync();
        await Module.FlagsController.Value.BestEffortWaitForInitialSyncAsync(CancellationToken.None);
        return Module.FlagsController.Value;
    }

    /// <summary>
    /// The server hands out another snapshot, and the library syncs it.
    /// </summary>
    public void ServeAndSync(string serverJson)
    {
        File.WriteAllText(ServerPath, serverJson);
        // Calls Library directly, so a SteeredLibrary's failure switches never apply here; the
        // assertion fails if the library reports false.
        Assert.True(Library.EnableDebugPeriodicSyncs());
    }

    /// <summary>
    /// raw replaces the whole value, for tests that need bytes that are not this message. Otherwise
    /// an age of two days gives a timestamp 172,800,000 ms before now.
    /// </summary>
    public void WriteInstallerData(string token, TimeSpan age, byte[]? raw = null)
    {
        // Built through KeyDir so the file lands where GetRegistryValue looks for the unnamed
        // value ("(default)").
        var keyDir = Registry.KeyDir($"SOFTWARE\\Google\\{Environment.ProductName}\\InstallExpData", RegistryHive.LocalMachine);
        Directory.CreateDirectory(keyDir);
        File.WriteAllBytes(Path.Combine(keyDir, "(default)"), raw ?? new BattlestarInstallerExperimentData
        {
            ExperimentToken = ByteString.CopyFromUtf8(token),
            ClientSnapshotTimestampMs = (DateTimeOffset.UtcNow - age).ToUnixTimeMilliseconds()
        }.ToByteArray());
    }

    /// <summary>
    /// The module is ended before waiting so its work stops; BackgroundOperations is static, so
    /// this waits on every task added so far by any host in the process.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Module.EndAsync();
        await BackgroundOperations.WhenAllAsync();
        try
        {
            Directory.Delete(Dir, true);
        }
        catch (IOException)
        {
            // A sync that was under way when the module ended may still be writing.
        }
    }
}

/// <summary>
/// Passes every call to the library, but for the failures a test asks for.
/// </summary>
public sealed class SteeredLibrary(IPhenotypeLibrary inner) : IPhenotypeLibrary
{
    /// <summary>
    /// RefuseSync makes SyncNowIfStale return false without calling the library. NeverCallBack
    /// returns true without calling it, so its callback never runs. DebugEntryPointsMissing makes
    /// both debug calls throw EntryPointNotFoundException.
    /// </summary>
    public bool RefuseSync, NeverCallBack, DebugEntryPointsMissing;

    public bool Initialize(string bin, string db, BattlestarClientInfo info, ApplicationProperties properties, EventCallback callback) =>
        inner.Initialize(bin, db, info, properties, callback);
    public byte[] GetExperimentState() => inner.GetExperimentState();
    public DateTimeOffset? GetLastSyncTime() => inner.GetLastSyncTime();
    /// <summary>
    /// RefuseSync is checked first and wins when both switches are set.
    /// </summary>
    public bool SyncNowIfStale(SyncStatusCallback callback) =>
        !RefuseSync && (NeverCallBack || inner.SyncNowIfStale(callback));
    public void UpdateApplicationPropertiesAndSyncNow(ApplicationProperties properties, SyncStatusCallback callback) =>
        inner.UpdateApplicationPropertiesAndSyncNow(properties, callback);
    public bool EnableDebugPeriodicSyncs() =>
        DebugEntryPointsMissing ? throw new EntryPointNotFoundException() : inner.EnableDebugPeriodicSyncs();
    public bool DebugCorruptDatabaseFile() =>
        DebugEntryPointsMissing ? throw new EntryPointNotFoundException() : inner.DebugCorruptDatabaseFile();
    public void ShutDown() => inner.ShutDown();
}
