/*
 * Sets up application-wide logging through NLog and routes System.Diagnostics trace output into
 * it. Initialize loads the configuration and registers the trace listener and the crash handlers,
 * and Shutdown undoes the listener and closes NLog, so Initialize must run first. Both share the
 * static Application logger and the one listener instance. Other code that calls Trace, such as
 * the license client's warnings, ends up in NLog's "Trace" logger through the nested listener.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using NLog;

namespace PrineNia.ApplicationServices;

internal static class AppLogging
{
    private static readonly Logger Log = LogManager.GetLogger("Application");
    /// <summary>
    /// One shared instance, so Shutdown can remove exactly the listener that Initialize added.
    /// </summary>
    private static readonly TraceListener Listener = new NLogTraceListener();

    internal static void Initialize(Application app)
    {
        // The config file is read from the executable's folder, not from the current directory, so
        // launching from a shortcut with another working folder still finds it.
        LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(AppContext.BaseDirectory, "NLog.config"));
        Trace.Listeners.Add(Listener);
        app.DispatcherUnhandledException += (_, e) =>
        {
            // e.Handled is left unset, so WPF's usual handling of the exception still follows
            // after it is logged.
            Log.Fatal(e.Exception, "Unhandled UI exception");
            // Flushes for at most two seconds so the fatal entry reaches its targets before the
            // process may end.
            LogManager.Flush(TimeSpan.FromSeconds(2));
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled process exception; terminating={0}", e.IsTerminating);
            LogManager.Flush(TimeSpan.FromSeconds(2));
        };
        // Logged at Error only; the exception is not marked observed here.
        TaskScheduler.UnobservedTaskException += (_, e) => Log.Error(e.Exception, "Unobserved task exception");
        Log.Info("Application started; version={0}", typeof(App).Assembly.GetName().Version);
    }

    internal static void Shutdown()
    {
        Log.Info("Application stopped");
        Trace.Listeners.Remove(Listener);
        // Flushes and closes all NLog targets, so nothing should log after this call.
        LogManager.Shutdown();
    }

    private sealed class NLogTraceListener : TraceListener
    {
        private static readonly Logger TraceLog = LogManager.GetLogger("Trace");

        /// <summary>
        /// Reporting thread safety lets Trace call this listener without taking its global lock.
        /// </summary>
        public override bool IsThreadSafe => true;

        public override void Write(string message)
        {
            // Null and empty writes are dropped rather than producing blank log lines.
            if (!string.IsNullOrEmpty(message))
                TraceLog.Info(message);
        }

        public override void WriteLine(string message) => Write(message);

        public override void Fail(string message, string detailMessage)
        {
            TraceLog.Error("{0} {1}", message, detailMessage);
        }

        public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string message)
        {
            // Critical, Error, Warning and Verbose map to their nearest NLog levels; every other
            // type, such as Information, Start or Stop, is logged at Info.
            var level = type switch
            {
                TraceEventType.Critical => NLog.LogLevel.Fatal,
                TraceEventType.Error => NLog.LogLevel.Error,
                TraceEventType.Warning => NLog.LogLevel.Warn,
                TraceEventType.Verbose => NLog.LogLevel.Debug,
                _ => NLog.LogLevel.Info,
            };
            TraceLog.Log(level, "{0}: {1}", source, message);
        }

        /// <summary>
        /// Formats with the invariant culture only when arguments are given; with no arguments the
        /// text is passed through as is, so braces in a plain message are never parsed as
        /// placeholders.
        /// </summary>
        public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string format, params object[] args) =>
            TraceEvent(cache, source, type, id, args is { Length: > 0 } ? string.Format(System.Globalization.CultureInfo.InvariantCulture, format ?? "", args) : format);

        public override void Flush() => LogManager.Flush(TimeSpan.FromSeconds(2));
    }
}
