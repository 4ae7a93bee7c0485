/*
 * An exception that carries, besides the message and inner exception, a separate log message and a
 * VAF LogLevel. Only the four-argument constructor sets both extra values; either property can
 * also be assigned later.
 */
using MFiles.VAF.Configuration.Logging;
using System;

namespace Zalnomex.VAF.Classes
{
    [Serializable]
    public class ExceptionWithLogMessage : Exception
    {
        public string LogMessage { get; set; }
        public LogLevel LogLevel { get; set; }

        public ExceptionWithLogMessage() : base() { }

        public ExceptionWithLogMessage(string message) : base(message) { }

        public ExceptionWithLogMessage(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The other constructors leave LogMessage null and LogLevel at its enum default (zero)
        /// value.
        /// </summary>
        public ExceptionWithLogMessage(string message, Exception innerException, string logMessage, LogLevel logLevel) : base(message, innerException)
        {
            LogMessage = logMessage;
            LogLevel = logLevel;
        }
    }
}
