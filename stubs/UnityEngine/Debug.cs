// Stand-in for Unity (UnityEngine core): Debug logging through unityLogger.logHandler (default: console + Application log events).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        void Log(LogType logType, object message);
        void Log(LogType logType, object message, Object context);
        void LogException(Exception exception);
    }

    sealed class DefaultLogHandler : ILogHandler
    {
        /// <summary>
        /// The context argument is ignored here, and output goes to standard output or standard
        /// error. The Unity Editor uses the context to select the source object from its console.
        /// </summary>
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            string stack = logType == LogType.Log || logType == LogType.Warning ? "" : new StackTrace(2, true).ToString();
            Write(logType, msg, stack, null);
        }
        public void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", exception.ToString());
        }
        static readonly object Gate = new object();
        static void Write(LogType type, string msg, string stack, string full)
        {
            lock (Gate)
            {
                switch (type)
                {
                    case LogType.Log: Console.Out.WriteLine(msg); break;
                    case LogType.Warning: Console.Error.WriteLine("[Warning] " + msg); break;
                    case LogType.Exception: Console.Error.WriteLine("[Exception] " + full); break;
                    default: Console.Error.WriteLine("[" + type + "] " + msg); break;
                }
            }
            Application.RaiseLog(msg, stack, type);
        }
    }

    sealed class Logger : ILogger
    {
        public Logger(ILogHandler handler) { logHandler = handler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
        public bool IsLogTypeAllowed(LogType logType) => logEnabled && (logType == LogType.Exception || filterLogType == LogType.Exception || logType <= filterLogType);
        static string Str(object m) => m == null ? "Null" : m is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : m.ToString();
        public void Log(LogType logType, object message) { if (IsLogTypeAllowed(logType)) logHandler?.LogFormat(logType, null, "{0}", Str(message)); }
        public void Log(LogType logType, object message, Object context) { if (IsLogTypeAllowed(logType)) logHandler?.LogFormat(logType, context, "{0}", Str(message)); }
        public void LogException(Exception exception) => LogException(exception, null);
        public void LogException(Exception exception, Object context) { if (logEnabled) logHandler?.LogException(exception, context); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (IsLogTypeAllowed(logType)) logHandler?.LogFormat(logType, context, format, args); }
    }

    public static class Debug
    {
        internal static readonly ILogHandler DefaultHandler = new DefaultLogHandler();
        static readonly ILogger s_Logger = new Logger(DefaultHandler);
        public static ILogger unityLogger => s_Logger;
        /// <summary>
        /// This is fixed at false here. In Unity it is true in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => s_Logger.Log(LogType.Log, message);
        public static void LogWarning(object message) => s_Logger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => s_Logger.Log(LogType.Warning, message, context);
        public static void LogError(object message) => s_Logger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => s_Logger.Log(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => s_Logger.LogFormat(LogType.Error, null, format, args);
        public static void LogErrorFormat(Object context, string format, params object[] args) => s_Logger.LogFormat(LogType.Error, context, format, args);
        public static void LogException(Exception exception) => s_Logger.LogException(exception);
        public static void LogException(Exception exception, Object context) => ((Logger)s_Logger).LogException(exception, context);
    }
}
