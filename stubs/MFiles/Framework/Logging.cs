// Stand-in for the vault application framework's logging (MFiles.VAF.Configuration.Logging and its
// .SensitivityFilters and .NLog.Configuration, MFiles.VAF.Extensions.Logging): loggers and logging contexts
// that write through NLog, with each interpolated value passed through the sensitivity filters at the
// configured level and flags. Not the vendor's library; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration.Logging.SensitivityFilters;
using NLogLevel = global::NLog.LogLevel;

namespace MFiles.VAF.Configuration.Logging
{
    /// <summary>How much of sensitive values a log may show: Low hides the most, High the least.</summary>
    public enum LogSensitivity
    {
        Low,
        Medium,
        High
    }

    /// <summary>A named switch that a filter may honour; each ID is defined once, and a configuration names the flags that its filters support.</summary>
    public sealed class SensitivityFlag
    {
        private static readonly Dictionary<string, SensitivityFlag> Defined = new Dictionary<string, SensitivityFlag>(StringComparer.OrdinalIgnoreCase);

        private SensitivityFlag(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }

        public static SensitivityFlag Define(string id, string name, string description)
        {
            lock (Defined)
            {
                if (!Defined.TryGetValue(id, out var flag))
                    Defined[id] = flag = new SensitivityFlag(id, name, description);
                return flag;
            }
        }

        public override string ToString() => Id;
    }

    public interface ILogSensitivityFilter
    {
        /// <summary>The type of the values that this filter formats.</summary>
        Type ValueType { get; }
        IEnumerable<SensitivityFlag> GetSupportedCustomFlags();
        string FilterValueForLogging(object value, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider);
    }

    public interface ILoggingConfiguration
    {
        bool Enabled { get; }
        string LogFile { get; }
        string MinimumLevel { get; }
        LogSensitivity SensitivityLevel { get; }
        IEnumerable<string> SensitivityFlags { get; }
    }

    /// <summary>A log message: literal parts as they are, interpolated values through the sensitivity filters.</summary>
    [InterpolatedStringHandler]
    public struct LogMessage
    {
        private readonly List<(string Literal, object Value, Type Type, string Format)> parts;

        public LogMessage(int literalLength, int formattedCount) => parts = new List<(string, object, Type, string)>();

        public void AppendLiteral(string literal) => parts.Add((literal, null, null, null));
        public void AppendFormatted<T>(T value) => parts.Add((null, value, typeof(T), null));
        public void AppendFormatted<T>(T value, string format) => parts.Add((null, value, typeof(T), format));

        public static implicit operator LogMessage(string text)
        {
            var message = new LogMessage(0, 0);
            message.AppendLiteral(text);
            return message;
        }

        public string Render(Func<object, Type, string, string> formatValue) =>
            string.Concat((parts ?? new List<(string, object, Type, string)>())
                .Select(p => p.Type == null ? p.Literal : formatValue(p.Value, p.Type, p.Format)));
    }

    public interface ILoggingContext : IDisposable
    {
        ILoggingContext BeginLoggingContext(LogMessage name);
        void Trace(LogMessage message);
        void Trace(Exception exception, LogMessage message);
        void Debug(LogMessage message);
        void Debug(Exception exception, LogMessage message);
        void Info(LogMessage message);
        void Info(Exception exception, LogMessage message);
        void Warn(LogMessage message);
        void Warn(Exception exception, LogMessage message);
        void Error(LogMessage message);
        void Error(Exception exception, LogMessage message);
    }

    public interface ILogger : ILoggingContext
    {
        ILoggingContext BeginLoggingContext(ILoggingContext parent, LogMessage name);
    }

    public static class LogManager
    {
        /// <summary>The log manager of the running application; its filters, level and flags format every message.</summary>
        public static MFiles.VAF.Extensions.Logging.ExtensionsNLogLogManager Current { get; set; } = new MFiles.VAF.Extensions.Logging.ExtensionsNLogLogManager();

        public static ILogger GetLogger(Type type) => new Logger(type?.FullName ?? "Default", null);
        public static ILogger GetLogger(string name) => new Logger(name, null);
    }

    /// <summary>A logger, or a logging context below one: messages carry the names of the contexts they were written in.</summary>
    internal sealed class Logger : ILogger
    {
        private readonly global::NLog.Logger nlog;
        private readonly string prefix;

        public Logger(string name, string prefix)
        {
            nlog = global::NLog.LogManager.GetLogger(name);
            this.prefix = prefix;
        }

        public ILoggingContext BeginLoggingContext(LogMessage name) => new Logger(nlog.Name, Combine(prefix, Format(name)));
        public ILoggingContext BeginLoggingContext(ILoggingContext parent, LogMessage name) =>
            parent is Logger p ? new Logger(nlog.Name, Combine(p.prefix, Format(name))) : BeginLoggingContext(name);

        public void Trace(LogMessage message) => Write(NLogLevel.Trace, null, message);
        public void Trace(Exception exception, LogMessage message) => Write(NLogLevel.Trace, exception, message);
        public void Debug(LogMessage message) => Write(NLogLevel.Debug, null, message);
        public void Debug(Exception exception, LogMessage message) => Write(NLogLevel.Debug, exception, message);
        public void Info(LogMessage message) => Write(NLogLevel.Info, null, message);
        public void Info(Exception exception, LogMessage message) => Write(NLogLevel.Info, exception, message);
        public void Warn(LogMessage message) => Write(NLogLevel.Warn, null, message);
        public void Warn(Exception exception, LogMessage message) => Write(NLogLevel.Warn, exception, message);
        public void Error(LogMessage message) => Write(NLogLevel.Error, null, message);
        public void Error(Exception exception, LogMessage message) => Write(NLogLevel.Error, exception, message);
        public void Dispose() { }

        private static string Combine(string outer, string inner) => string.IsNullOrEmpty(outer) ? inner : $"{outer}/{inner}";
        private static string Format(LogMessage message) => LogManager.Current.Format(message);

        private void Write(NLogLevel level, Exception exception, LogMessage message)
        {
            if (!nlog.IsEnabled(level)) return;
            var text = Format(message);
            nlog.Log(level, exception, string.IsNullOrEmpty(prefix) ? text : $"[{prefix}] {text}");
        }
    }
}

namespace MFiles.VAF.Configuration.Logging.SensitivityFilters
{
    /// <summary>Formats values of type T for logging at a sensitivity level with flags.</summary>
    public abstract class LogSensitivityFilterBase<T> : ILogSensitivityFilter
    {
        public Type ValueType => typeof(T);

        public virtual IEnumerable<SensitivityFlag> GetSupportedCustomFlags() => Enumerable.Empty<SensitivityFlag>();

        public abstract string FilterValueForLogging(T value, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider);

        string ILogSensitivityFilter.FilterValueForLogging(object value, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider) =>
            FilterValueForLogging((T)value, level, flags, format, formatProvider);
    }
}

namespace MFiles.VAF.Configuration.Logging.NLog.Configuration
{
    /// <summary>The application's logging settings: on or off, the log file, the level, and the sensitivity level and flags.</summary>
    [DataContract]
    public class NLogLoggingConfiguration : ILoggingConfiguration
    {
        [DataMember(Name = "Enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "LogFile")]
        public string LogFile { get; set; }

        [DataMember(Name = "MinimumLevel")]
        public string MinimumLevel { get; set; } = "Info";

        [DataMember(Name = "SensitivityLevel")]
        public LogSensitivity SensitivityLevel { get; set; } = LogSensitivity.Low;

        [DataMember(Name = "SensitivityFlags")]
        public List<string> SensitivityFlags { get; set; } = new List<string>();

        IEnumerable<string> ILoggingConfiguration.SensitivityFlags => SensitivityFlags;
    }
}

namespace MFiles.VAF.Extensions.Logging
{
    using MFiles.VAF.Configuration.Logging;

    /// <summary>Sets NLog up from the logging configuration and formats messages through the sensitivity filters.</summary>
    public class ExtensionsNLogLogManager
    {
        private List<ILogSensitivityFilter> filters;
        private List<SensitivityFlag> flags = new List<SensitivityFlag>();

        public ILoggingConfiguration Configuration { get; private set; }

        public virtual List<ILogSensitivityFilter> GetDefaultSensitivityFilters() => new List<ILogSensitivityFilter>();

        /// <summary>Applies the configuration: with logging on and a file named, one file target under the catch-all rule.</summary>
        public void Initialize(ILoggingConfiguration configuration)
        {
            Configuration = configuration;
            filters = GetDefaultSensitivityFilters();
            // The configured names are matched against the flags that the filters support, so a flag counts
            // from the first message on, whether or not anything has touched it yet.
            var names = new HashSet<string>(configuration?.SensitivityFlags ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            flags = filters.SelectMany(f => f.GetSupportedCustomFlags()).Where(f => f != null && names.Contains(f.Id)).Distinct().ToList();
            if (configuration?.Enabled != true || string.IsNullOrWhiteSpace(configuration.LogFile))
            {
                global::NLog.LogManager.Configuration = null;
                return;
            }
            var config = new global::NLog.Config.LoggingConfiguration();
            var file = new global::NLog.Targets.FileTarget("file")
            {
                FileName = configuration.LogFile,
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message}${onexception:inner= ${exception:format=tostring}}"
            };
            config.AddTarget(file);
            config.AddRule(NLogLevel.FromString(configuration.MinimumLevel ?? "Info"), NLogLevel.Fatal, file, "*");
            global::NLog.LogManager.Configuration = config;
        }

        public string Format(LogMessage message)
        {
            var level = Configuration?.SensitivityLevel ?? LogSensitivity.Low;
            var active = filters ??= GetDefaultSensitivityFilters();
            return message.Render((value, type, format) =>
            {
                var filter = active.FirstOrDefault(f => f.ValueType.IsAssignableFrom(value?.GetType() ?? type));
                if (filter != null) return filter.FilterValueForLogging(value, level, flags, format, null);
                return value is IFormattable f ? f.ToString(format, null) : value?.ToString() ?? string.Empty;
            });
        }
    }
}
