// Stand-in for the service's startup-path flags module (Google.Play.Games.Service.StartupPathFlags):
// keeps the snapshot it gets and a set of active flag versions that the host can change.
using System;
using System.Collections.Generic;
using Google.Hpe.Shared.V1;

namespace Google.Play.Games.Service.StartupPathFlags
{
    public interface IStartupPathFlagsModule
    {
        event Action OnActiveFlagsChanged;
        void UpdatePhenotypeFlags(ExperimentFlagSnapshot snapshot);
        ISet<string> GetActiveFlagVersions();
    }

    public class StartupPathFlagsModule : IStartupPathFlagsModule
    {
        private HashSet<string> _activeFlagVersions = [];

        public event Action? OnActiveFlagsChanged;

        public ExperimentFlagSnapshot? Snapshot { get; private set; }

        public void UpdatePhenotypeFlags(ExperimentFlagSnapshot snapshot) => Snapshot = snapshot;

        public ISet<string> GetActiveFlagVersions() => new HashSet<string>(_activeFlagVersions);

        public void SetActiveFlagVersions(params string[] versions)
        {
            _activeFlagVersions = [.. versions];
            OnActiveFlagsChanged?.Invoke();
        }
    }
}
