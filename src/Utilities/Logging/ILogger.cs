/*
 * A logging contract with debug, warn and error levels. Each level has a format or exception
 * overload and a Once variant.
 */
using System;

namespace Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void DebugFormat(string message, params object[] vals);
        void DebugOnce(string message);
        void Error(string message);
        void Error(Exception exception);
        void Error(string message, Exception exception);
        void ErrorOnce(string message, Exception ex);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void WarnOnce(string message);
    }
}
