// Does the service host's part for the flags module: makes the stand-ins from stubs/ and the real
// classes from src/, sets them going, and makes once each the calls the rest of the service makes.
// Usage: --data DIR [--settings-json JSON] [--override-file PATH [--encrypted]] [--channel NAME]
//        [--dev] [--tos] [--installer-token TEXT]
using Google.Hpe.Service.Accounts;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Metrics;
using Google.Play.Games.ReleaseInfo;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.StartupPathFlags;
using Google.Play.Games.Service.UI;
using Google.Play.Games.Service.Util;
using Google.Protobuf;
using Microsoft.Win32;

// Gives the argument right after the first occurrence of name, or null when name is missing or is
// the last argument. For example, with args "--data D" it returns "D".
string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
// True when name appears anywhere in args, whatever its position.
bool Flag(string name) => args.Contains(name);

// A missing --data throws here, before any folder or file is created. The full path is resolved
// against the current directory, so every later Path.Combine gets an absolute path.
var dataDir = Path.GetFullPath(Option("--data") ?? throw new ArgumentException("--data DIR is required"));
Directory.CreateDirectory(dataDir);
// This is set before the module is built, so code that reads AppInfoShared.AppDataPathTools finds
// the data folder and not its temp-folder default.
AppInfoShared.AppDataPathTools = new AppDataPathTools(dataDir);
// The channel name is parsed ignoring case and defaults to Stable, so "beta" gives Beta, while an
// unknown name makes Enum.Parse throw. --tos and --dev are read as plain presence flags.
var environment = new BattlestarEnvironment("Example", dataDir, AppContext.BaseDirectory,
    Enum.Parse<OmahaChannel>(Option("--channel") ?? nameof(OmahaChannel.Stable), true),
    new BattlestarInstallerParams(Flag("--tos")), Flag("--dev"), "1.0.0", "example");
var registry = new FolderRegistryUtils(Path.Combine(dataDir, "registry"));
// Without --installer-token nothing is written under the key, and the key's folder is not created.
if (Option("--installer-token") is { } installerToken)
{
    // What the installer leaves behind: its experiment token and when it got it.
    var keyDir = registry.KeyDir($"SOFTWARE\\Google\\{environment.ProductName}\\InstallExpData", RegistryHive.LocalMachine);
    // The key's folder is created first, because File.WriteAllBytes does not create folders. The
    // value is then written as a file named "(default)" inside it.
    Directory.CreateDirectory(keyDir);
    File.WriteAllBytes(Path.Combine(keyDir, "(default)"), new BattlestarInstallerExperimentData
    {
        ExperimentToken = ByteString.CopyFromUtf8(installerToken),
        ClientSnapshotTimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    }.ToByteArray());
}

var storageFactory = new ApplicationPropertiesStorage.Factory(environment);
var recorder = new Recorder(Console.Out);
// This load happens before the module runs, so its output shows what an earlier run left on disk.
// On a first run the file is missing and an empty message prints.
Console.WriteLine($"stored application properties: {await storageFactory.Create(recorder).LoadAsync()}");

var recorderModule = new RecorderModule(recorder);
var dialogs = new ConsoleDialogService();
// Only --encrypted decides which reader is used, whatever the file named by --override-file
// actually holds.
IPhenotypeFlagsOverridesReader overridesReader = Flag("--encrypted")
    ? new PhenotypeFlagsOverridesReader()
    : new PhenotypeFlagsOverridesReaderUnencrypted();
// When --settings-json or --override-file is absent, Option passes null for it.
var module = new PhenotypeModule(recorderModule, dialogs, new HardwareInfoModule(), environment,
    new BssStartTime(DateTimeOffset.UtcNow),
    new PhenotypeFlagsOverrides(overridesReader, Option("--settings-json"), Option("--override-file")),
    storageFactory, new HardwareTierProvider(), new HardwareInfoDelegates(), new StartupPathFlagsModule(),
    new InstallerExperimentTokenManager(environment, registry, Clock.Instance));
var accounts = new AccountsModule();
var onboarding = new OnboardingCompleteModule(accounts, module);
// The recorder state is activated with the recorder before the module and onboarding are
// activated.
recorderModule.RecorderState.Activate(recorder);
module.Activate();
onboarding.Activate();

Console.WriteLine($"initial sync: {await module.BestEffortWaitForInitialSyncAsync(CancellationToken.None)}");
Console.WriteLine($"launched with overrides: {module.WasLaunchedWithOverrides}");

// FlagsController is awaited before Value is read, so the controller exists when it is used below.
await module.FlagsController.WaitForActivationAsync();
var flagsController = module.FlagsController.Value;
// The handler is attached before the controller's own initial-sync wait, so a refresh that happens
// during that wait is printed too.
flagsController.OnFlagsRefreshed += (_, _) => Console.WriteLine($"flags refreshed: {flagsController.Flags}");
await flagsController.BestEffortWaitForInitialSyncAsync(CancellationToken.None);
Console.WriteLine($"flags: {flagsController.Flags}");
Console.WriteLine($"experiment token: {flagsController.ExperimentToken}");
Console.WriteLine($"server trigger token: {flagsController.ServerTriggerToken}");

var controller = module.Controller.Value;
// The client checkout stays open until CheckIn near the end, so the details printed before and
// after it can be compared.
var checkout = controller.CheckOutFlagsSnapshot(IPhenotypeModule.SnapshotUseSite.Client);
Console.WriteLine($"client checkout: {checkout.Snapshot}");
Console.WriteLine($"checkout details: {controller.GetFlagsCheckoutDetails()}");

var testInterface = (IPhenotypeModuleTestInterface)module;
controller.UpdateApplicationProperties(GraphicsApiType.Vulkan, HypervisorType.HyperV, MachineTier.Good);
// Pending state changes are awaited before the file is loaded again, so the print below can show
// the properties saved after UpdateApplicationProperties.
await testInterface.ProcessAllStateChangesAsync();
Console.WriteLine($"saved application properties: {await storageFactory.Create(recorder).LoadAsync()}");

// Onboard publishes a new AccountsState with this account marked onboarded, and the onboarding
// module waits on that state.
accounts.Onboard("example-account");
await onboarding.WaitUntilOperationCompletedForTestingAsync();
await testInterface.ProcessAllStateChangesAsync();
Console.WriteLine("account onboarded");

if (OperatingSystem.IsWindows())
{
    // The debug screen runs on its own STA thread, since Windows UI needs a single-threaded
    // apartment. Join blocks until the window closes.
    var window = new Thread(((IPhenotypeModule)module).ShowDebugScreen);
    window.SetApartmentState(ApartmentState.STA);
    window.Start();
    window.Join();
}
var viewModel = new ExperimentFlagsDebugViewModel(module, dialogs, environment.AppIcon);
// The snapshot text properties are filled here, before they are read by the prints below.
viewModel.UpdateSnapshotTextBlocks();
Console.WriteLine($"debug committed summary:\n{viewModel.CommittedSnapshotSummaryText}");
Console.WriteLine($"debug committed overrides:\n{viewModel.CommittedSnapshotFlagOverrideText}");
Console.WriteLine($"debug committed snapshot:\n{viewModel.CommittedSnapshotText}");
Console.WriteLine($"debug latest summary:\n{viewModel.LatestSnapshotSummaryText}");
Console.WriteLine($"debug latest snapshot:\n{viewModel.LatestSnapshotText}");
await viewModel.ForceSyncCommand.ExecuteAsync();
// Corrupting the database file comes after the forced sync, so that sync ran against an intact
// file.
await viewModel.CorruptDatabaseFileCommand.ExecuteAsync();

checkout.CheckIn();
Console.WriteLine($"checked in: {flagsController.GetFlagsCheckoutDetails()}");

// Onboarding ends before the module it depends on. Then any background work that is still running
// is awaited before the final call.
await onboarding.EndAsync();
await module.EndAsync();
await BackgroundOperations.WhenAllAsync();
// ForceSync runs after the module has ended, and this line prints what the debug model returns in
// that state.
Console.WriteLine($"module ended; force sync after shut-down: {((IExperimentFlagsDebugModel)module).ForceSync()}");
