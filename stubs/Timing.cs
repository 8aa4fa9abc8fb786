// Stand-in for the service's clock and start time (Google.Hpe.Utils.Timing).
using System;

namespace Google.Hpe.Utils.Timing
{
    public interface IClock
    {
        DateTimeOffset UtcNow { get; }
    }

    public sealed class Clock : IClock
    {
        public static Clock Instance { get; } = new();

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// When the service started; passed by value.
    /// </summary>
    public readonly struct BssStartTime(DateTimeOffset startTime)
    {
        public long GetTimeSinceStartMs() => (long)(DateTimeOffset.UtcNow - startTime).TotalMilliseconds;
    }
}
