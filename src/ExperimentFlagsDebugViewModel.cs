/*
 * Backs the flags debug window by turning the model's committed and latest on-disk snapshots into
 * display strings, and by running two debug actions. UpdateSnapshotTextBlocks pulls both
 * snapshots, plus checkout and immediate-sync information, from the model. It pretty-prints the
 * snapshot protos as JSON and assigns five bindable text properties, each raising change
 * notification through SetProperty. The force-sync and corrupt-database commands run the blocking
 * model call on the thread pool and then show a themed dialog with the outcome. Force sync also
 * refreshes the text and turns ForceSyncEnabled off for 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Service.UI;
using Google.Play.Games.WpfUtils.ViewModels;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// The view model for <see cref="ExperimentFlagsDebugView"/>.
    /// </summary>
    public class ExperimentFlagsDebugViewModel : BindableBase
    {
        /// <summary>
        /// Sortable, 24-hour format with second precision and no offset, so readers see the
        /// machine's local time without a zone marker.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private const string DialogCloseText = "Close";

        /// <summary>
        /// Source of every snapshot, checkout list, sync outcome and debug action shown by this
        /// view model.
        /// </summary>
        private readonly IExperimentFlagsDebugModel _model;
        private readonly IDialogService _dialogServiceRef;

        /// <summary>
        /// Backing fields for the bindable text properties; null means that section has no text, as
        /// set when there is no committed snapshot.
        /// </summary>
        private string? _committedSnapshotText;
        private string? _committedSnapshotSummaryText;
        private string? _committedSnapshotFlagOverrideText;
        private string? _latestSnapshotText;
        private string? _latestSnapshotSummaryText;
        /// <summary>
        /// Starts true so the force-sync control is usable when the window first opens; it is false
        /// only during the 15-second wait after a completed force sync.
        /// </summary>
        private bool _forceSyncEnabled = true;

        public ExperimentFlagsDebugViewModel(IExperimentFlagsDebugModel model, IDialogService dialogServiceRef,
            Icon appIcon)
        {
            _model = Require.NotNull(model);
            _dialogServiceRef = Require.NotNull(dialogServiceRef);
            AppIcon = appIcon;
            ForceSyncCommand = new RelayCommand(ForceSyncAsync);
            CorruptDatabaseFileCommand = new RelayCommand(CorruptDatabaseFileAsync);
        }

        public Icon AppIcon { get; }
        public RelayCommand ForceSyncCommand { get; }
        public RelayCommand CorruptDatabaseFileCommand { get; }

        /// <summary>
        /// Converts to the machine's local time zone before formatting, so two values for the same
        /// instant with different offsets display identically.
        /// </summary>
        private static string FormatDate(DateTimeOffset dateTimeOffset)
        {
            return dateTimeOffset.LocalDateTime.ToString(DateFormat);
        }

        /// <summary>
        /// Produces one line per checkout, in list order, of the form "Checkout - &lt;use site&gt;:
        /// &lt;local time&gt;". Trim drops the trailing newline, and an empty list gives an empty
        /// string.
        /// </summary>
        private static string SummarizeCheckoutInfo(List<FlagsCheckoutInfo> checkoutInfoList)
        {
            StringBuilder result = new StringBuilder();
            foreach (FlagsCheckoutInfo flagsCheckoutInfo in checkoutInfoList)
            {
                result.AppendLine($"Checkout - {flagsCheckoutInfo.UseSite}: {FormatDate(flagsCheckoutInfo.CheckoutTime)}");
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// The server timestamp is read as Unix seconds. The client sync time is shown only when a
        /// server timestamp exists, so a snapshot without one is labelled default even if a client
        /// sync time is set. Any nonempty additionalInfo follows a blank line, and the final Trim
        /// removes the trailing newline.
        /// </summary>
        private static string SummarizeOnDiskSnapshot(FlagsOnDiskSnapshot snapshot, string? additionalInfo)
        {
            StringBuilder result = new StringBuilder();
            if (snapshot.Snapshot.HasServerTimestamp)
            {
                var serverSyncTime = DateTimeOffset.FromUnixTimeSeconds(snapshot.Snapshot.ServerTimestamp);
                result.AppendLine("Server conductor timestamp: " + FormatDate(serverSyncTime));
                if (snapshot.ClientSyncTime is {} clientSyncTime)
                {
                    result.AppendLine("Client sync timestamp: " + FormatDate(clientSyncTime));
                }
            }
            else
            {
                result.AppendLine("Default snapshot (not fetched from server)");
            }
            if (!string.IsNullOrEmpty(additionalInfo))
            {
                result.AppendLine();
                result.AppendLine(additionalInfo);
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Populates all five text properties; the constructor does not call it. The committed
        /// snapshot may be absent, but the latest on-disk snapshot is passed through
        /// Require.NotNull. Each assignment raises its own change notification, so bound text
        /// updates property by property.
        /// </summary>
        public void UpdateSnapshotTextBlocks()
        {
            FlagsOnDiskSnapshot? committedFlagsOnDiskSnapshot = _model.GetCommittedSnapshot();
            FlagsOnDiskSnapshot latestFlagsOnDiskSnapshot = Require.NotNull(_model.GetLatestSnapshotOnDisk());

            if (committedFlagsOnDiskSnapshot == null)
            {
                CommittedSnapshotText = "[no committed snapshot]";
                CommittedSnapshotSummaryText = null;
                CommittedSnapshotFlagOverrideText = null;
            }
            else
            {
                // The proto's ToString yields JSON text, which JObject parses and re-emits
                // indented for display.
                CommittedSnapshotText = JObject.Parse(committedFlagsOnDiskSnapshot.Snapshot.ToString()).ToString();
                StringBuilder summary = new StringBuilder();
                // The final committed summary reads: timestamp lines, a blank line, the checkout
                // lines, a blank line, then the immediate sync outcome.
                summary.AppendLine(SummarizeCheckoutInfo(_model.GetSortedCheckoutInfo()));
                summary.AppendLine();
                summary.AppendLine("Immediate sync attempt outcome: " + _model.GetImmediateSyncAttemptOutcome());
                CommittedSnapshotSummaryText = SummarizeOnDiskSnapshot(committedFlagsOnDiskSnapshot, summary.ToString());
                StringBuilder flagOverride = new StringBuilder();
                // Each override source gets a heading and its indented JSON, and a blank line
                // separates the two when both exist. With neither source, the text becomes an
                // empty string rather than null.
                if (committedFlagsOnDiskSnapshot.OverrideFeatures != null)
                {
                    flagOverride.AppendLine("PhenotypeFlagOverrideJson applied from settings:");
                    flagOverride.AppendLine();
                    flagOverride.AppendLine(FormatIndented(committedFlagsOnDiskSnapshot.OverrideFeatures));
                }
                if (committedFlagsOnDiskSnapshot.OverrideFeaturesFromFile != null)
                {
                    if (committedFlagsOnDiskSnapshot.OverrideFeatures != null)
                    {
                        flagOverride.AppendLine();
                    }
                    flagOverride.AppendLine("PhenotypeFlagOverrideJson applied from file:");
                    flagOverride.AppendLine();
                    flagOverride.AppendLine(FormatIndented(committedFlagsOnDiskSnapshot.OverrideFeaturesFromFile));
                }
                CommittedSnapshotFlagOverrideText = flagOverride.ToString();
            }
            
            // Comparing against a null committed snapshot gives false, so the full latest JSON is
            // shown when nothing is committed. When the two protos are equal, a placeholder is
            // shown instead of the same JSON twice.
            LatestSnapshotText = latestFlagsOnDiskSnapshot.Snapshot.Equals(committedFlagsOnDiskSnapshot?.Snapshot)
                ? "[same as committed snapshot]"
                : JObject.Parse(latestFlagsOnDiskSnapshot.Snapshot.ToString()).ToString();
            // The latest snapshot's summary gets only its timestamp lines; no checkout or
            // sync-outcome text is added.
            LatestSnapshotSummaryText = SummarizeOnDiskSnapshot(latestFlagsOnDiskSnapshot, null);
        }

        /// <summary>
        /// Round-trips the message's JSON text through Json.NET so it is re-emitted with
        /// indentation; used for both override feature sets.
        /// </summary>
        private static string FormatIndented(IMessage features)
        {
            return JsonConvert.SerializeObject(
                JsonConvert.DeserializeObject(features.ToString()), Formatting.Indented);
        }

        /// <summary>
        /// Holds the formatted JSON text that can be obtained from the committed snapshot.
        /// </summary>
        public string? CommittedSnapshotText
        {
            get => _committedSnapshotText;
            set => SetProperty(ref _committedSnapshotText, value);
        }

        /// <summary>
        /// Holds the summary text that contains properties exposed by the committed snapshot.
        /// </summary>
        public string? CommittedSnapshotSummaryText
        {
            get => _committedSnapshotSummaryText;
            set => SetProperty(ref _committedSnapshotSummaryText, value);
        }

        /// <summary>
        /// Holds the kinds of flag override JSON that were applied (if any).
        /// </summary>
        public string? CommittedSnapshotFlagOverrideText
        {
            get => _committedSnapshotFlagOverrideText;
            set => SetProperty(ref _committedSnapshotFlagOverrideText, value);
        }

        /// <summary>
        /// Holds the formatted JSON text that can be obtained from the latest snapshot.
        /// </summary>
        public string? LatestSnapshotText
        {
            get => _latestSnapshotText;
            set => SetProperty(ref _latestSnapshotText, value);
        }

        /// <summary>
        /// Holds the summary text that contains properties exposed by the latest snapshot.
        /// </summary>
        public string? LatestSnapshotSummaryText
        {
            get => _latestSnapshotSummaryText;
            set => SetProperty(ref _latestSnapshotSummaryText, value);
        }

        /// <summary>
        /// Bindable availability of the force-sync control, toggled by
        /// TemporarilyDisableForceSyncButtonAsync.
        /// </summary>
        public bool ForceSyncEnabled
        {
            get => _forceSyncEnabled;
            set => SetProperty(ref _forceSyncEnabled, value);
        }

        /// <summary>
        /// Clears the flag, waits 15 seconds, then sets it again; the dialog text about retrying in
        /// 15 seconds matches this delay.
        /// </summary>
        private async Task TemporarilyDisableForceSyncButtonAsync()
        {
            ForceSyncEnabled = false;
            await Task.Delay(TimeSpan.FromSeconds(15));
            ForceSyncEnabled = true;
        }

        /// <summary>
        /// Runs the model's sync on a worker thread so the UI thread stays free, then refreshes the
        /// text before showing the result dialog. The re-enable timer starts before the dialog, so
        /// its 15 seconds elapse while the dialog is open.
        /// </summary>
        private async Task ForceSyncAsync()
        {
            try
            {
                bool success = await Task.Run(_model.ForceSync);
                UpdateSnapshotTextBlocks();
                // Do not wait for this async task to have completed - it'll have its own ready flag
                // to communicate back when the button can be enabled again
                TemporarilyDisableForceSyncButtonAsync();
                DialogModel dialogModel = new()
                {
                    Header = "Force Sync " + (success ? "Succeeded" : "Failed"),
                    Body = "Force Sync may be attempted again in 15 seconds.",
                    PrimaryAction = DialogCloseText
                };
                await _dialogServiceRef.ShowThemedDialogAsync(dialogModel);
            }
            catch (InvalidOperationException)
            {
                // Any InvalidOperationException raised in the try block is reported as the feature
                // needing the debug Phenotype library. In that case, whatever steps had not yet
                // run, such as the text refresh and the 15-second disable, are skipped.
                DialogModel dialogModel = new()
                {
                    Header = "Force Sync Unavailable",
                    Body = "Force Sync only available with debug version of Phenotype library.",
                    PrimaryAction = DialogCloseText
                };
                await _dialogServiceRef.ShowThemedDialogAsync(dialogModel);
            }
        }

        /// <summary>
        /// Follows the force-sync pattern but neither refreshes the text nor disables any control;
        /// the dialog reports the model's boolean result.
        /// </summary>
        private async Task CorruptDatabaseFileAsync()
        {
            try
            {
                bool success = await Task.Run(_model.DebugCorruptDatabaseFile);
                DialogModel dialogModel= new()
                {
                    Header = "Corrupt Database File",
                    Body = "Corrupt database file: " + (success ? "Succeeded" : "Failed"),
                    PrimaryAction = DialogCloseText
                };
                await _dialogServiceRef.ShowThemedDialogAsync(dialogModel);
            }
            catch (InvalidOperationException)
            {
                DialogModel dialogModel = new()
                {
                    Header = "Force Database Unavailable",
                    Body = "Corrupt database only available with debug version of Phenotype library.",
                    PrimaryAction = DialogCloseText
                };
                await _dialogServiceRef.ShowThemedDialogAsync(dialogModel);
            }
        }
    }
}
