/*
 * Logging contract for debug, info, warning and error messages, with IsDebugEnabled letting
 * callers skip building debug text.
 */
using System;

namespace Brinevex.Common.Logging
{
    public interface ILogger
    {
        bool IsDebugEnabled { get; }

        void Debug(string message);

        void Info(string message);

        void Warning(string message);

        void Error(Exception exception);

        void Error(string message, Exception exception);
    }
}
