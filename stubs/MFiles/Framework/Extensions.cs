// Stand-in for the vault application framework's extension types (MFiles.VAF, MFiles.VAF.Extensions and its
// .Configuration, MFiles.VAF.MultiserverMode, MFiles.VAF.MetadataCache): event and dashboard attributes,
// recurring schedules, task directives for objects, formatting, named value storage and the licence types.
// The licence evaluation never licenses: no key exists here. Not the vendor's library; see README.md.
using System;
using System.Runtime.Serialization;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventHandlerAttribute : Attribute
    {
        public EventHandlerAttribute(MFEventHandlerType eventType) => EventType = eventType;
        public MFEventHandlerType EventType { get; }
    }

    public class LicenseContentBase { }

    public class LicenseDecoder
    {
        public enum EncMode
        {
            Ed25519
        }

        public LicenseDecoder(EncMode mode) => Mode = mode;
        public EncMode Mode { get; }
        public string MainKey { get; set; }
        public string AltKey { get; set; }
    }

    /// <summary>Evaluates the vault's licence for the application. No licence is installed here, so it never licenses.</summary>
    public class LicenseManagerBase<TContent> where TContent : LicenseContentBase
    {
        public LicenseManagerBase(LicenseDecoder decoder) => Decoder = decoder;
        public LicenseDecoder Decoder { get; }
        public MFApplicationLicenseStatus LicenseStatus { get; private set; } = MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;

        public void Evaluate(Vault vault, bool allowGracePeriod)
        {
            LicenseStatus = MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;
        }
    }
}

namespace MFiles.VAF.Extensions
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ShowOnDashboardAttribute : Attribute
    {
        public ShowOnDashboardAttribute(string name) => Name = name;
        public string Name { get; }
        public int Order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HideOnDashboardAttribute : Attribute { }

    /// <summary>Marks a Frequency member: its task is queued on the queue at the frequency's interval.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RecurringOperationConfigurationAttribute : JsonConfEditorAttribute
    {
        public RecurringOperationConfigurationAttribute(string queueId, string taskType)
        {
            QueueId = queueId;
            TaskType = taskType;
        }

        public string QueueId { get; }
        public string TaskType { get; }
    }

    [DataContract]
    public class TimeSpanEx
    {
        public TimeSpanEx() { }

        public TimeSpanEx(TimeSpan interval, bool runOnVaultStartup)
        {
            Interval = interval;
            RunOnVaultStartup = runOnVaultStartup;
        }

        [DataMember(Name = "Interval")]
        public TimeSpan Interval { get; set; }

        [DataMember(Name = "RunOnVaultStartup")]
        public bool RunOnVaultStartup { get; set; }
    }

    /// <summary>How often a recurring operation runs: every Interval.</summary>
    [DataContract]
    public class Frequency
    {
        [DataMember(Name = "Interval")]
        public TimeSpanEx Interval { get; set; }
    }

    /// <summary>A task directive that names an object version; the version is stored as a string that MFUtils.ParseObjVerString reads.</summary>
    [DataContract]
    public class ObjVerExTaskDirective : TaskDirective
    {
        public ObjVerExTaskDirective() { }

        public ObjVerExTaskDirective(Common.ObjVerEx objVerEx, string displayName = null) : this(objVerEx?.ObjVer, displayName) { }

        public ObjVerExTaskDirective(ObjVer objVer, string displayName = null)
        {
            ObjVerEx = $"{objVer.Type}-{objVer.ID}-{objVer.Version}";
            DisplayName = displayName;
        }

        [DataMember]
        public string ObjVerEx { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }

    public static class FormattingExtensionMethods
    {
        public enum DateTimeRepresentationOf
        {
            LastRun,
            NextRun
        }

        /// <summary>A time relative to now, such as "3 minutes ago" or "in 2 hours".</summary>
        public static string ToTimeOffset(this DateTime value, DateTimeRepresentationOf representation)
        {
            var offset = value.ToUniversalTime() - DateTime.UtcNow;
            var span = offset.Duration();
            string amount =
                span.TotalSeconds < 60 ? null :
                span.TotalMinutes < 60 ? Plural((int)span.TotalMinutes, "minute") :
                span.TotalHours < 24 ? Plural((int)span.TotalHours, "hour") :
                Plural((int)span.TotalDays, "day");
            if (amount == null) return representation == DateTimeRepresentationOf.LastRun ? "just now" : "now";
            return offset < TimeSpan.Zero ? $"{amount} ago" : $"in {amount}";
        }

        private static string Plural(int count, string unit) => $"{count} {unit}{(count == 1 ? "" : "s")}";

        /// <summary>Escapes text for dashboard markup.</summary>
        public static string EscapeXmlForDashboard(this string value) => System.Security.SecurityElement.Escape(value ?? string.Empty);

        public static string GetBackwardsCompatibleObjectUrl(this ObjVerEx objVerEx, UrlTargetPlatform target) =>
            UrlHelper.GetObjectUrl(objVerEx.Vault, objVerEx.ObjID, target);
    }
}

namespace MFiles.VAF.Extensions.Configuration
{
    public interface IConfigurationWithLoggingConfiguration
    {
        ILoggingConfiguration GetLoggingConfiguration();
    }
}

namespace MFiles.VAF.MultiserverMode
{
    /// <summary>Named value storage in the vault: typed values kept as JSON by namespace and key.</summary>
    public static class SharedSettingsHelper
    {
        public static T Get<T>(Vault vault, string settingsNamespace, string key)
        {
            lock (vault.NamedValues)
                return vault.NamedValues.TryGetValue($"{settingsNamespace}/{key}", out var json) ? JsonConvert.DeserializeObject<T>(json) : default;
        }

        public static void Set<T>(Vault vault, string settingsNamespace, string key, T value)
        {
            lock (vault.NamedValues)
                vault.NamedValues[$"{settingsNamespace}/{key}"] = JsonConvert.SerializeObject(value);
        }
    }
}

namespace MFiles.VAF.MetadataCache
{
    /// <summary>A vault read through a metadata cache; InnerVault is the vault behind it.</summary>
    public class MetadataCacheVault : Vault
    {
        public Vault InnerVault { get; set; }
    }
}
