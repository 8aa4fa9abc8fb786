// Stand-in for the service's hardware modules (Google.Play.Games.Service.HardwareInfo.API,
// Google.Hpe.HardwareInfo, Google.Play.Games.HardwareAssessor): reads this machine's cores and
// memory, and rates the tier by a plain rule.
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Play.Games.HardwareAssessor;

namespace Google.Hpe.HardwareInfo
{
    public enum CpuManufacturer
    {
        Unknown,
        Intel,
        Amd
    }

    public sealed record SystemSpec(int NumLogicalCores, CpuManufacturer CpuManufacturer, long SystemMemoryMb);
}

namespace Google.Play.Games.HardwareAssessor
{
    public enum Tier
    {
        Unknown,
        Low,
        Modest,
        Good,
        High
    }

    public interface IHardwareTierProvider
    {
        Task<HardwareTierAssessment> HardwareTierAssessmentTask { get; }

        public sealed record HardwareTierAssessment;
    }

    public sealed class HardwareTierProvider : IHardwareTierProvider
    {
        public Task<IHardwareTierProvider.HardwareTierAssessment> HardwareTierAssessmentTask { get; } =
            Task.FromResult(new IHardwareTierProvider.HardwareTierAssessment());
    }

    public sealed record MachineTierAssessment(Tier MachineTier);

    public static class MachineTierAssessor
    {
        public static MachineTierAssessment Assess(IHardwareTierProvider.HardwareTierAssessment assessment,
            SystemSpec systemSpec) => new(systemSpec switch
        {
            { NumLogicalCores: >= 16, SystemMemoryMb: >= 32 * 1024 } => Tier.High,
            { NumLogicalCores: >= 8, SystemMemoryMb: >= 16 * 1024 } => Tier.Good,
            { NumLogicalCores: >= 4, SystemMemoryMb: >= 8 * 1024 } => Tier.Modest,
            { NumLogicalCores: > 0 } => Tier.Low,
            _ => Tier.Unknown
        });
    }
}

namespace Google.Play.Games.Service.HardwareInfo.API
{
    public interface IHardwareInfoModule
    {
        Task<SystemSpec?> GetSystemSpecAsync(CancellationToken cancellationToken);
    }

    public interface IHardwareInfoDelegates
    {
        void RecordSimulatedCrash(string description, Exception exception);
    }

    public sealed class HardwareInfoModule : IHardwareInfoModule
    {
        public Task<SystemSpec?> GetSystemSpecAsync(CancellationToken cancellationToken) =>
            Task.FromResult<SystemSpec?>(new SystemSpec(Environment.ProcessorCount, CpuManufacturer.Unknown,
                GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)));
    }

    /// <summary>
    /// Writes each simulated crash as a line and keeps the count.
    /// </summary>
    public sealed class HardwareInfoDelegates : IHardwareInfoDelegates
    {
        public int SimulatedCrashCount { get; private set; }

        public void RecordSimulatedCrash(string description, Exception exception)
        {
            SimulatedCrashCount++;
            Console.WriteLine($"simulated crash: {description} {exception.Message}");
        }
    }
}
