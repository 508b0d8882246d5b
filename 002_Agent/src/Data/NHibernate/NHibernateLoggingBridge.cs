/*
 * Routes NHibernate's internal log output into Microsoft.Extensions.Logging. Install registers a
 * single NHibernate logger factory, and that factory hands out one bridge logger per name. Each
 * bridge logger reads the shared static factory lazily, so a logger created before any factory is
 * supplied stays silent until one is set and then binds on its next call. Any exception thrown by
 * the target logger is swallowed, and the cached logger is dropped so the next call resolves
 * again.
 */
using Microsoft.Extensions.Logging;
using NHibernate;
using ILoggerNh = NHibernate.INHibernateLogger;
using ILoggerFactoryNh = NHibernate.INHibernateLoggerFactory;
using LogLevelNh = NHibernate.NHibernateLogLevel;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;

namespace Agent.Data.NHibernate;

public static class NHibernateLoggingBridge
{
    /// <summary>
    /// Marked volatile so that bridge loggers on other threads see a factory set or replaced by
    /// Install.
    /// </summary>
    private static volatile ILoggerFactory? _factory;
    private static bool _installed;

    /// <summary>
    /// A non-null <paramref name="factory"/> replaces the current one; the NHibernate logger factory is registered only once.
    /// </summary>
    public static void Install(ILoggerFactory? factory = null)
    {
        // A new factory reaches only loggers that have not cached an ILogger yet; already-resolved
        // loggers keep their old one until a failure clears it.
        if (factory != null) _factory = factory;
        if (_installed) return;
        _installed = true;
        NHibernateLogger.SetLoggersFactory(new Factory());
    }

    private sealed class Factory : ILoggerFactoryNh
    {
        public ILoggerNh LoggerFor(string keyName) => new Logger(keyName);
        public ILoggerNh LoggerFor(Type type) => new Logger(type.FullName!);
    }

    private sealed class Logger : ILoggerNh
    {
        private readonly string _name;
        private volatile ILogger? _logger;
        public Logger(string name) => _name = name;

        /// <summary>
        /// Returns null while no factory is set; otherwise it creates the ILogger once under the
        /// NHibernate logger name and reuses it.
        /// </summary>
        private ILogger? Resolve()
        {
            var l = _logger;
            if (l != null) return l;
            var f = _factory;
            if (f == null) return null;
            l = f.CreateLogger(_name);
            _logger = l;
            return l;
        }

        public void Log(LogLevelNh logLevel, NHibernateLogValues state, Exception? exception)
        {
            try
            {
                var l = Resolve();
                if (l == null) return;
                // The NHibernate text is passed as an argument of a fixed "{Message}" template, so
                // braces inside it are not read as placeholders.
                l.Log(MapLevel(logLevel), exception, "{Message}", state.ToString());
            }
            catch
            {
                // Never let a logging failure crash the caller (e.g. during dispose).
                _logger = null;
            }
        }

        public bool IsEnabled(LogLevelNh logLevel)
        {
            try { return Resolve()?.IsEnabled(MapLevel(logLevel)) ?? false; }
            catch { _logger = null; return false; }
        }

        /// <summary>
        /// Any level not listed, for example a "none" level, falls back to Information.
        /// </summary>
        private static LogLevel MapLevel(LogLevelNh logLevel) => logLevel switch
        {
            LogLevelNh.Fatal => LogLevel.Critical,
            LogLevelNh.Error => LogLevel.Error,
            LogLevelNh.Warn => LogLevel.Warning,
            LogLevelNh.Info => LogLevel.Information,
            LogLevelNh.Debug => LogLevel.Debug,
            LogLevelNh.Trace => LogLevel.Trace,
            _ => LogLevel.Information
        };
    }
}
