// Stand-in for the service's metrics recorder (Google.Play.Games.Metrics interfaces and
// Google.Play.Games.Service.Recorder.API module): writes each event, metric, token and invariant as
// one readable line and keeps the counts and tokens it was given.
using System;
using System.Collections.Generic;
using System.IO;
using Google.Hpe.Scoping;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Metrics
{
    public interface IRecorderLogger
    {
        void LogInstantEvent(BattlestarEventCode eventCode);
        void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails details);
        void LogInstantEventWithMetric(BattlestarEventCode eventCode, long metric);
        void IncrementHighFrequencyEvent(BattlestarEventCode eventCode);
    }

    public interface IRecorderState
    {
        void SetExperimentToken(int configurationDatasetId, byte[] experimentToken);
        void ClearExperimentToken(int configurationDatasetId);
        void SetZwiebackCookie(string zwiebackCookie);
        void MergeSessionInvariants(SessionInvariants sessionInvariants);
    }
}

namespace Google.Play.Games.Service.Recorder.API
{
    public interface IRecorderModule
    {
        Scoped<IRecorderState> RecorderState { get; }
        IRecorderLogger GlobalRecorderLogger { get; }
    }

    public class Recorder(TextWriter output) : IRecorderLogger, IRecorderState
    {
        private readonly object _mutex = new();

        private readonly List<string> _lines = [];
        private readonly Dictionary<BattlestarEventCode, int> _highFrequencyCounts = [];
        private readonly Dictionary<int, byte[]> _experimentTokens = [];

        public List<string> Lines => Copy(() => new List<string>(_lines));
        public Dictionary<BattlestarEventCode, int> HighFrequencyCounts => Copy(() => new Dictionary<BattlestarEventCode, int>(_highFrequencyCounts));
        public Dictionary<int, byte[]> ExperimentTokens => Copy(() => new Dictionary<int, byte[]>(_experimentTokens));
        public string? ZwiebackCookie { get; private set; }
        public SessionInvariants SessionInvariants { get; } = new();

        public void LogInstantEvent(BattlestarEventCode eventCode) => Write($"event {eventCode}");

        public void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails details) =>
            Write($"event {eventCode} {details}");

        public void LogInstantEventWithMetric(BattlestarEventCode eventCode, long metric) =>
            Write($"event {eventCode} metric {metric}");

        public void IncrementHighFrequencyEvent(BattlestarEventCode eventCode)
        {
            lock (_mutex) _highFrequencyCounts[eventCode] = _highFrequencyCounts.GetValueOrDefault(eventCode) + 1;
        }

        public void SetExperimentToken(int configurationDatasetId, byte[] experimentToken)
        {
            lock (_mutex) _experimentTokens[configurationDatasetId] = experimentToken;
            Write($"experiment token {configurationDatasetId} set {Convert.ToBase64String(experimentToken)}");
        }

        public void ClearExperimentToken(int configurationDatasetId)
        {
            lock (_mutex) _experimentTokens.Remove(configurationDatasetId);
            Write($"experiment token {configurationDatasetId} cleared");
        }

        public void SetZwiebackCookie(string zwiebackCookie)
        {
            ZwiebackCookie = zwiebackCookie;
            Write($"zwieback cookie set {zwiebackCookie}");
        }

        public void MergeSessionInvariants(SessionInvariants sessionInvariants)
        {
            lock (_mutex) SessionInvariants.MergeFrom(sessionInvariants);
            Write($"session invariants merged {sessionInvariants}");
        }

        private T Copy<T>(Func<T> copy)
        {
            lock (_mutex) return copy();
        }

        private void Write(string line)
        {
            lock (_mutex)
            {
                _lines.Add(line);
                output.WriteLine($"recorder: {line}");
            }
        }
    }

    /// <summary>
    /// The host activates RecorderState with the recorder, and ends it when recording stops.
    /// </summary>
    public class RecorderModule(Recorder recorder) : IRecorderModule
    {
        public Scoped<IRecorderState> RecorderState { get; } = new();
        public IRecorderLogger GlobalRecorderLogger => recorder;
    }
}
