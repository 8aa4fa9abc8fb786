/*
 * Loads Phenotype flag overrides from two optional sources and layers them onto fetched flags and
 * application properties: a JSON string given at construction, and a file read through the
 * injected reader. Initialize must run before any apply method; it parses both sources, takes
 * forced experiment tags and environment variables from the file, and sets those variables for the
 * process. If a source fails to parse, the error is logged and shown in a dialog, and that source
 * is treated as absent. Settings are merged first and the file second, so fields the file sets
 * overwrite the same fields from settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Logging;
using Google.Play.Games.Service.UI;
using Newtonsoft.Json;

namespace Google.Play.Games.Service.Phenotype
{
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeEnumCasesNoDefault")]
    public class PhenotypeFlagsOverrides : IPhenotypeFlagsOverrides
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IPhenotypeFlagsOverridesReader _phenotypeFlagsOverridesReader;
        /// <summary>
        /// Null or empty disables the settings source.
        /// </summary>
        private readonly string _flagsOverrideJsonFromSettings;
        private readonly string _flagsOverridePath;
        /// <summary>
        /// Both stay null until Initialize, and stay null if their source is absent or fails to
        /// parse.
        /// </summary>
        private ExperimentFlagSnapshot.Types.Features _flagOverrideFeaturesFromSettings;
        private ExperimentFlagSnapshot.Types.Features _flagOverrideFeaturesFromFile;
        private readonly HashSet<string> _forcedExperimentTags;

        /// <summary>
        /// Shape of the override file, filled in by Newtonsoft from the decrypted or plain file
        /// text.
        /// </summary>
        private class OverrideFromFile
        {
            public Dictionary<string, Dictionary<string, object>> ForcedFlags { get; set; }
            public List<string> ForcedExperimentTags { get; set; }
            public Dictionary<string,string> EnvironmentVariableOverrides { get; set; }
        }
        /// <summary>
        /// Only stores its inputs; no parsing or file access happens until Initialize.
        /// </summary>
        public PhenotypeFlagsOverrides(
            IPhenotypeFlagsOverridesReader phenotypeFlagsOverridesReader, 
            string flagsOverrideJsonFromSettings = null,
            string flagsOverridePath = null)
        {
            _phenotypeFlagsOverridesReader = Require.NotNull(phenotypeFlagsOverridesReader);
            _flagsOverrideJsonFromSettings = flagsOverrideJsonFromSettings;
            _flagsOverridePath = flagsOverridePath;

            _forcedExperimentTags = new HashSet<string>();
        }

        /// <summary>
        /// Set once the file has been read and deserialized, before ForcedFlags is parsed, so it
        /// stays true even if that parse throws.
        /// </summary>
        public bool WasLaunchedWithOverrides { get; private set; } = false;
        /// <summary>
        /// Counts only flag Features; forced tags and environment variables do not make this true.
        /// </summary>
        public bool HasOverrides => _flagOverrideFeaturesFromSettings != null || _flagOverrideFeaturesFromFile != null;
        public bool HasAnyForcedExperimentTags => _forcedExperimentTags?.Count > 0;
        /// <summary>
        /// With no tags passed this returns true, because an empty set is a subset of any set.
        /// </summary>
        public bool HasForcedExperimentTags(params string[] tags) => _forcedExperimentTags.IsSupersetOf(tags);
        /// <summary>
        /// Duplicate tags are ignored, and removing a tag that is not present does nothing.
        /// </summary>
        public void AddExperimentTags(params string[] tags) => _forcedExperimentTags.UnionWith(tags);
        public void RemoveExperimentTags(params string[] tags) => _forcedExperimentTags.ExceptWith(tags);
        /// <summary>
        /// Null unless the override file supplies it.
        /// </summary>
        public Dictionary<string, string> EnvironmentVariableOverrides { get; private set; }

        public void Initialize(IDialogService dialogServiceRef, IRecorderLogger recorderLogger)
        {
            _flagOverrideFeaturesFromSettings = GetFlagOverridesFromSettings(dialogServiceRef);
            // Calling Initialize again replaces both Features, but tags from the file keep
            // accumulating in the set.
            _flagOverrideFeaturesFromFile = GetFlagOverridesFromFile(dialogServiceRef, recorderLogger);

            // A null dictionary compares as not greater than zero, so it is skipped.
            if (EnvironmentVariableOverrides?.Count > 0)
            {
                foreach (var (envVariable, envValue) in EnvironmentVariableOverrides)
                {
                    // Changes the whole process environment; a null value deletes that variable.
                    Environment.SetEnvironmentVariable(envVariable, envValue);
                }
            }
        }

        private ExperimentFlagSnapshot.Types.Features GetFlagOverridesFromSettings(IDialogService dialogServiceRef)
        {
            if (string.IsNullOrEmpty(_flagsOverrideJsonFromSettings))
            {
                return null;
            }

            try
            {
                return ExperimentFlagSnapshot.Types.Features.Parser.ParseJson(_flagsOverrideJsonFromSettings);
            }
            catch (Exception e)
            {
                var message = $"Error parsing PhenotypeFlagOverrideJson internal setting:\n\n{_flagsOverrideJsonFromSettings}\n\n{e.Message}";
                _log.Warn($"{message}");
                // The dialog task is not awaited, so Initialize goes on without waiting for the
                // user.
                dialogServiceRef.ShowThemedDialogAsync(new DialogModel
                {
                    Body = message,
                    PrimaryAction = "Got it"
                });
                return null;
            }
        }

        private ExperimentFlagSnapshot.Types.Features GetFlagOverridesFromFile(IDialogService dialogServiceRef, IRecorderLogger recorderLogger)
        {
            if (string.IsNullOrEmpty(_flagsOverridePath))
            {
                return null;
            }

            // A missing file only logs a warning, with no dialog.
            if (!File.Exists(_flagsOverridePath))
            {
                _log.Warn($"Phenotype flags override file not found at {_flagsOverridePath}");
                return null;
            }

            try
            {
                var flagsString = _phenotypeFlagsOverridesReader.Read(_flagsOverridePath, recorderLogger);
                var overrideFromFile = JsonConvert.DeserializeObject<OverrideFromFile>(flagsString);

                WasLaunchedWithOverrides = true;
                // A file without ForcedExperimentTags forces no tags.
                _forcedExperimentTags.UnionWith(overrideFromFile.ForcedExperimentTags ?? []);
                EnvironmentVariableOverrides = overrideFromFile.EnvironmentVariableOverrides;
                // ForcedFlags is turned back into JSON so the protobuf JSON parser can build
                // Features. A file without ForcedFlags forces no flags.
                return ExperimentFlagSnapshot.Types
                    .Features.Parser.ParseJson(JsonConvert.SerializeObject(overrideFromFile.ForcedFlags ?? []));
            }
            catch (Exception e)
            {
                var message = $"Error parsing Phenotype flags overrides from file:\n\n{_flagsOverridePath}\n\n{e.Message}";
                _log.Warn($"{message}");
                dialogServiceRef.ShowThemedDialogAsync(new DialogModel
                {
                    Body = message,
                    PrimaryAction = "Got it"
                });
                return null;
            }
        }

        /// <summary>
        /// Mutates the given Features in place. Example: if settings set a field to 1 and the file
        /// sets it to 2, the field ends as 2.
        /// </summary>
        public void MaybeApplyFlagOverrides(ExperimentFlagSnapshot.Types.Features features)
        {
            if (_flagOverrideFeaturesFromSettings != null)
            {
                features.MergeFrom(_flagOverrideFeaturesFromSettings);
                _log.Info($"Applying feature flag overrides from settings: {_flagOverrideFeaturesFromSettings}");
            }

            if (_flagOverrideFeaturesFromFile != null)
            {
                features.MergeFrom(_flagOverrideFeaturesFromFile);
                _log.Info($"Applying feature flag overrides from file: {_flagOverrideFeaturesFromFile}");
            }
        }

        public FlagsOnDiskSnapshot MaybeApplyFlagOverrides(FlagsOnDiskSnapshot snapshot)
        {
            // With no flag overrides, the caller gets back the same instance.
            if (!HasOverrides)
            {
                return snapshot;
            }

            // The copy constructor clones the stored snapshot, so the caller's snapshot is left
            // unmodified.
            var flags = new ExperimentFlagSnapshot(snapshot.Snapshot);
            MaybeApplyFlagOverrides(flags.Features);
            // The override sources travel with the new snapshot alongside the merged flags.
            return new FlagsOnDiskSnapshot(flags, snapshot.ClientSyncTime, _flagOverrideFeaturesFromSettings, _flagOverrideFeaturesFromFile);
        }

        public ApplicationProperties MaybeApplyForcedExperimentTags(ApplicationProperties applicationProperties)
        {
            // Clearing first makes the list hold exactly the current forced tags, and leaves it
            // empty when there are none.
            applicationProperties.ForcedExperimentTags.Clear();

            if (HasAnyForcedExperimentTags)
            {
                applicationProperties.ForcedExperimentTags.AddRange(_forcedExperimentTags);
            }
            return applicationProperties;
        }
    }
}
