/*
 * Declares the logging contract: an enabled check for each of five levels from Debug to Fatal, and
 * three overloads per level. A level takes a format with arguments, an exception with a format, or
 * an exception alone.
 */
using System;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// The logging contract that Log4netLogger implements.
    /// </summary>
    public interface ILogger
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
        /// <summary>
        /// The type the logger reports under; Log4netLogger is built from one.
        /// </summary>
        Type Type { get; }

        /// <summary>
        /// The format and args follow string.Format composite formatting, as in the callers' {0}
        /// placeholders.
        /// </summary>
        void Debug(string format, params object[] args);
        void Debug(Exception exception, string format, params object[] args);
        void Debug(Exception exception);
        void Info(string format, params object[] args);
        void Info(Exception exception, string format, params object[] args);
        void Info(Exception exception);
        void Warn(string format, params object[] args);
        void Warn(Exception exception, string format, params object[] args);
        void Warn(Exception exception);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
        void Error(Exception exception);
        void Fatal(string format, params object[] args);
        void Fatal(Exception exception, string format, params object[] args);
        void Fatal(Exception exception);
    }
}
