/*
 * Implements the logging interface by appending one formatted line to a text file for every call,
 * at DEBUG, INFO, WARN or ERROR level. Each write opens the file in append mode, writes and closes
 * it under a static lock shared by all instances, and any failure during formatting or writing is
 * silently dropped. The "Once" variants write on every call just like the plain ones, and both
 * enabled flags are always true.
 */
using System;
using System.IO;
using System.Threading;
using Logging;

namespace Utilities.Logging
{
    public class SimpleFileLogger : ILogger
    {
        /// <summary>
        /// Static, so all instances and threads serialize their writes through one lock even when
        /// they log to different files.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _fileName;
        private readonly string _prefix;

        public SimpleFileLogger(string fileName, string logPrefix)
        {
            _fileName = fileName;
            _prefix = logPrefix;
        }

        /// <summary>
        /// Produces "yyyy-MM-dd HH:mm:ss [threadId] LEVEL prefix - message"; the file is reopened
        /// for each line, so no handle is held between calls, and the empty catch discards I/O and
        /// formatting errors.
        /// </summary>
        private static void WriteLine(string fileName, string prefix, string level, string message)
        {
            try
            {
                var asWritten = string.Format("{0} [{1}] {2} {3} - {4}",
                                              DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 
                                              Thread.CurrentThread.ManagedThreadId,
                                              level,
                                              prefix,
                                              message);
                lock(_lock)
                {
                    using (var outFile = new StreamWriter(fileName, true))
                        outFile.WriteLine(asWritten);
                }
            } catch (Exception){}
        }

        private void WriteDebug(string msg)
        {
            WriteLine(_fileName, _prefix, "DEBUG", msg);
        }

        private void WriteError(string msg)
        {
            WriteLine(_fileName, _prefix, "ERROR", msg);
        }

        private void WriteWarn(string msg)
        {
            WriteLine(_fileName, _prefix, "WARN", msg);
        }

        private void WriteInfo(string msg)
        {
            WriteLine(_fileName, _prefix, "INFO", msg);
        }


        /// <summary>
        /// Always true, so callers that check these flags never skip building a message.
        /// </summary>
        public bool DebugEnabled
        {
            get { return true; }
        }

        public bool InfoEnabled
        {
            get { return true; }
        }

        public void Debug(string message)
        {
            WriteDebug(message);
        }

        /// <summary>
        /// The string.Format here runs before WriteLine's try block, so a bad format string or too
        /// few values throws to the caller.
        /// </summary>
        public void DebugFormat(string message, params object[] vals)
        {
            WriteDebug(string.Format(message, vals));
        }

        public void Debug(Exception exception)
        {
            // Concatenating with "" turns the exception into its ToString text, and a null
            // exception into an empty string.
            WriteDebug("" + exception);
        }

        public void Debug(string message, Exception ex)
        {
            WriteDebug(message + " " + ex);
        }

        /// <summary>
        /// No message tracking: this logs on every call, the same as Debug.
        /// </summary>
        public void DebugOnce(string message)
        {
            WriteDebug(message);
        }

        public void DebugOnce(string message, Exception ex)
        {
            WriteDebug(message + " " + ex);
        }

        public void ErrorFormat(string message, params object[] vals)
        {
            WriteError(string.Format(message, vals));
        }

        public void Error(string message)
        {
            WriteError(message);
        }

        public void Error(Exception exception)
        {
            WriteError("" + exception);
        }

        public void Error(string message, Exception exception)
        {
            WriteError("" + message + " " + exception);
        }

        public void Info(string message)
        {
            WriteInfo(message);
        }

        public void Info(string message, Exception exception)
        {
            WriteInfo(message + " " + exception);
        }

        public void WarnFormat(string message, params object[] vals)
        {
            WriteWarn(string.Format(message, vals));
        }

        public void Warn(string message)
        {
            WriteWarn(message);
        }

        public void Warn(Exception exception)
        {
            WriteWarn("" + exception);
        }

        public void Warn(string message, Exception exception)
        {
            WriteWarn("" + message + " " + exception);
        }

        public void WarnOnce(string message)
        {
            WriteWarn(message);
        }

        public void ErrorOnce(string message)
        {
            WriteError(message);
        }

        public void ErrorOnce(string message, Exception ex)
        {
            WriteError(message + " " + ex);
        }
    }
}
