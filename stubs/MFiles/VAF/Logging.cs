// Stand-in for the M-Files vault application framework's logging (MFiles.VAF.Configuration.Logging). Not the product.
using System;
using System.Collections.Generic;

namespace MFiles.VAF.Configuration.Logging
{
    public interface ILogger
    {
        void Debug(string message, params object[] args);
        void Info(string message, params object[] args);
        void Warn(string message, params object[] args);
        void Error(string message, params object[] args);
    }

    public static class LoggerExtensions
    {
        public static void Info(this ILogger logger, FormattableString message) => logger.Info(message.ToString());
    }

    /// <summary>Writes each entry to standard error and keeps it in <see cref="Entries"/>.</summary>
    public class ConsoleLogger : ILogger
    {
        public readonly List<string> Entries = new List<string>();
        public void Debug(string message, params object[] args) => Write("DEBUG", message, args);
        public void Info(string message, params object[] args) => Write("INFO", message, args);
        public void Warn(string message, params object[] args) => Write("WARN", message, args);
        public void Error(string message, params object[] args) => Write("ERROR", message, args);

        private void Write(string level, string message, object[] args)
        {
            // The args are appended to the message instead of filling its placeholders as the VAF
            // logger does, so Info("{0} done", 5) writes "INFO {0} done5".
            var line = $"{level} {message}{string.Concat(args)}";
            lock (Entries) Entries.Add(line);
            Console.Error.WriteLine(line);
        }
    }
}
