// Stand-in for the service's logging (Google.Play.Games.Logging) and its output setting
// (Google.Play.Games.Service.Logging): each line goes to ServiceLogOutput.Writer, stderr by default.
using System;
using System.Diagnostics;
using System.IO;

namespace Google.Play.Games.Service.Logging
{
    public static class ServiceLogOutput
    {
        public static TextWriter Writer { get; set; } = Console.Error;
    }
}

namespace Google.Play.Games.Logging
{
    using Google.Play.Games.Service.Logging;

    public sealed class Logger
    {
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        public static Logger ForEnclosingType() =>
            new(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "?");

        public void Debug(params string[] parts) => Write("D", parts);
        public void Info(params string[] parts) => Write("I", parts);
        public void Warn(params string[] parts) => Write("W", parts);
        public void Error(params string[] parts) => Write("E", parts);

        private void Write(string level, string[] parts)
        {
            var writer = ServiceLogOutput.Writer;
            lock (writer)
            {
                writer.WriteLine($"{level} {_name}: {string.Join(" ", parts)}");
            }
        }
    }
}
