// Replacement of Octopus.Diagnostics: the log interface the parts call, and a log that writes to the console (and to a file once one is set).
using System;
using System.IO;

namespace Octopus.Diagnostics
{
    public interface ILog
    {
        void Trace(string message);
        void TraceFormat(string messageFormat, params object[] args);
        void Verbose(string message);
        void VerboseFormat(string messageFormat, params object[] args);
        void Info(string message);
        void Info(Exception error);
        void InfoFormat(string messageFormat, params object[] args);
        void Warn(string message);
        void WarnFormat(string messageFormat, params object[] args);
        void Error(string message);
        void Error(Exception error, string message);
        void ErrorFormat(string messageFormat, params object[] args);
        void ErrorFormat(Exception error, string messageFormat, params object[] args);
    }

    /// <summary>
    /// Writes each message on its own line, prefixed with its level; errors and warnings go to the
    /// standard error stream. Once LogFile is set, every line is also appended to that file.
    /// </summary>
    public class ConsoleLog : ILog
    {
        static readonly object Sync = new object();

        public void Trace(string message) => Write("TRACE", message);
        public void TraceFormat(string messageFormat, params object[] args) => Write("TRACE", Format(messageFormat, args));
        public void Verbose(string message) => Write("VERBOSE", message);
        public void VerboseFormat(string messageFormat, params object[] args) => Write("VERBOSE", Format(messageFormat, args));
        public void Info(string message) => Write("INFO", message);
        public void Info(Exception error) => Write("INFO", error.ToString());
        public void InfoFormat(string messageFormat, params object[] args) => Write("INFO", Format(messageFormat, args));
        public void Warn(string message) => Write("WARN", message);
        public void WarnFormat(string messageFormat, params object[] args) => Write("WARN", Format(messageFormat, args));
        public void Error(string message) => Write("ERROR", message);
        public void Error(Exception error, string message) => Write("ERROR", message + Environment.NewLine + error);
        public void ErrorFormat(string messageFormat, params object[] args) => Write("ERROR", Format(messageFormat, args));
        public void ErrorFormat(Exception error, string messageFormat, params object[] args) => Write("ERROR", Format(messageFormat, args) + Environment.NewLine + error);

        /// <summary>
        /// A message given without arguments is written as it stands, so braces in it need no
        /// escaping.
        /// </summary>
        static string Format(string messageFormat, object[] args)
        {
            return args == null || args.Length == 0 ? messageFormat : string.Format(messageFormat, args);
        }

        public static string LogFile { get; set; }

        static void Write(string level, string message)
        {
            lock (Sync)
            {
                var writer = level == "ERROR" || level == "WARN" ? Console.Error : Console.Out;
                writer.WriteLine(level.PadRight(8) + message);
                if (LogFile != null)
                    File.AppendAllText(LogFile, level.PadRight(8) + message + Environment.NewLine);
            }
        }
    }
}
