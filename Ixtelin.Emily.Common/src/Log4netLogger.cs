/*
 * Adapts log4net to the program's ILogger interface. Configure sets global log4net properties,
 * loads an XML configuration from the executable's folder and writes a start-up line with build
 * and module versions. Each Log4netLogger instance then forwards level-specific calls to a log4net
 * logger named after a type. LogFileName reports the file written by the first root appender.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using System.Diagnostics;
using log4net.Appender;
using System.Windows;
using log4net.Config;
using log4net.Repository.Hierarchy;

namespace Ixtelin.Emily.Common
{
    public class Log4netLogger : ILogger
    {
        private readonly log4net.ILog _log4netLogger;
        private readonly System.Type _type;

        /// <summary>
        /// Defaults the log folder to the machine-wide application data folder shared by all users.
        /// </summary>
        public static void Configure(string application, string configname)
        {
            string logPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            Configure(application, configname, logPath);
        }

        public static void Configure(string application, string configname, string logpath)
        {
            string userName = Environment.UserName;
            // These global properties are set before the configuration file is read, so any
            // configuration that refers to them sees the values. For application "Svc" and user
            // "User1", LogFile is "Svc_User1.txt".
            log4net.GlobalContext.Properties["LogPath"] = logpath;
            log4net.GlobalContext.Properties["Application"] = application;
            log4net.GlobalContext.Properties["LogFile"] = string.Format(@"{0}_{1}.txt", application, userName);

            string processExeName = Util.GetProcessExeName();
            string path = new FileInfo(processExeName).DirectoryName;

            // The configuration file is looked up beside the running executable rather than in the
            // working directory.
            string configPath = System.IO.Path.Combine(path, configname);

            // Stays "?.?.?.?" when no configuration file exists, since the executable's version is
            // read only inside that branch.
            string version = "?.?.?.?";

            if (File.Exists(configPath))
            {
                // ConfigureAndWatch also reloads the settings whenever the file changes later.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configPath));
                //set the version that represents the Emily Service
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(processExeName);
                version = fvi.FileVersion;
            }

            //set the version that represents Emily Common.dll
            Assembly asm = Assembly.GetExecutingAssembly();
            string module = asm.ManifestModule.Name;
            // The start-up line reports this library's own module name and file version alongside
            // the executable's version.
            string moduleVersion = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;
            ILogger logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);
            logger.Info("Ixtelin Emily (build {0}): Command line: [{1}] Loading in {2}:{3}", version, System.Environment.CommandLine, module, moduleVersion);
        }

        public Log4netLogger(Type type)
        {
            _type = type;
            _log4netLogger = LogManager.GetLogger(type);
        }

        /// <summary>
        /// Returns the File path of the root logger's first appender when it is a FileAppender, and
        /// an empty string otherwise; later appenders are not searched.
        /// </summary>
        public static string LogFileName()
        {
            string logName = string.Empty;
            Hierarchy hierarchy = LogManager.GetRepository() as Hierarchy;
            Logger root = hierarchy.Root;
            if (root.Appenders.Count > 0)
            {
                FileAppender appender = root.Appenders[0] as FileAppender;
                if (appender != null)
                {
                    logName = appender.File;
                }
            }
            return logName;
        }

        #region ILogger Members
        public bool IsDebugEnabled { get { return false; } } //force this to false - should be configured in log4net.config
        public bool IsInfoEnabled { get { return _log4netLogger.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return _log4netLogger.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return _log4netLogger.IsErrorEnabled; } }
        public bool IsFatalEnabled { get { return _log4netLogger.IsFatalEnabled; } }
        public Type Type { get { return _type; } }

        /// <summary>
        /// The format-string variants use log4net's Format methods, which format the message only
        /// when the level is enabled.
        /// </summary>
        public void Debug(string format, params object[] args)
        {
            _log4netLogger.DebugFormat(format, args);
        }

        /// <summary>
        /// string.Format runs before log4net checks the level, and a null format throws at this
        /// point.
        /// </summary>
        public void Debug(System.Exception exception, string format, params object[] args)
        {
            _log4netLogger.Debug(string.Format(format, args), exception);
        }

        /// <summary>
        /// Uses the exception's Message as the log text and attaches the exception so its stack
        /// trace is recorded.
        /// </summary>
        public void Debug(System.Exception exception)
        {
            _log4netLogger.Debug(exception.Message, exception);
        }

        public void Info(string format, params object[] args)
        {
            _log4netLogger.InfoFormat(format, args);
        }

        public void Info(System.Exception exception, string format, params object[] args)
        {
            _log4netLogger.Info(string.Format(format, args), exception);
        }

        public void Info(System.Exception exception)
        {
            _log4netLogger.Info(exception.Message, exception);
        }

        public void Warn(string format, params object[] args)
        {
            _log4netLogger.WarnFormat(format, args);
        }

        public void Warn(System.Exception exception, string format, params object[] args)
        {
            _log4netLogger.Warn(string.Format(format, args), exception);
        }

        public void Warn(System.Exception exception)
        {
            _log4netLogger.Warn(exception.Message, exception);
        }

        public void Error(string format, params object[] args)
        {
            _log4netLogger.ErrorFormat(format, args);
        }

        public void Error(System.Exception exception, string format, params object[] args)
        {
            _log4netLogger.Error(string.Format(format, args), exception);
        }

        public void Error(System.Exception exception)
        {
            _log4netLogger.Error(exception.Message, exception);
        }

        public void Fatal(string format, params object[] args)
        {
            _log4netLogger.FatalFormat(format, args);
        }

        public void Fatal(System.Exception exception, string format, params object[] args)
        {
            _log4netLogger.Fatal(string.Format(format, args), exception);
        }

        public void Fatal(System.Exception exception)
        {
            _log4netLogger.Fatal(exception.Message, exception);
        }
        #endregion
    }
}
