// Stand-in for the vault application framework's application base class (MFiles.VAF.Extensions): the
// configuration, the task manager, recurring schedules, validation and the framework's own dashboards, as
// the server drives them through VaultApplicationHost. Not the vendor's library; see README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Configuration.Validation;
using MFiles.VAF.Extensions.Configuration;
using MFiles.VAF.Extensions.Dashboards;
using MFiles.VAF.Extensions.Logging;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF.Extensions
{
    /// <summary>What the host needs of an application whatever its configuration type.</summary>
    public abstract class VaultApplicationBase
    {
        public Vault PermanentVault { get; protected set; }
        public TaskManagerEx TaskManager { get; protected set; }
        public ILogger Logger { get; protected set; }
        public LicenseManagerBase<LicenseContentBase> License { get; set; }

        public abstract void StartOperations(Vault vaultPersistent);
        protected abstract void StartApplication();
        public virtual IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context) => new List<CustomDomainCommand>();
        public abstract IEnumerable<IDashboardContent> GetStatusDashboardRootItems(IConfigurationRequestContext context);

        internal void StartApplicationForHost() => StartApplication();
        internal abstract void LoadConfiguration(string json);
        internal abstract List<string> SaveConfiguration(string json);
        internal abstract void QueueRecurringOperationNow(string taskType);
    }

    public abstract class ConfigurableVaultApplicationBase<TConfiguration> : VaultApplicationBase where TConfiguration : class, new()
    {
        private readonly List<Timer> timers = new List<Timer>();
        private string appliedLoggingConfiguration;

        protected ConfigurableVaultApplicationBase(ExtensionsNLogLogManager logManager)
        {
            LogManager.Current = logManager ?? new ExtensionsNLogLogManager();
            Logger = LogManager.GetLogger(GetType());
            TaskManager = new TaskManagerEx(this);
        }

        public TConfiguration Configuration { get; protected set; }

        protected virtual void OnConfigurationUpdated(TConfiguration oldConfiguration, bool isValid, bool updateExternals)
        {
            ApplyConfiguration(false);
        }

        public override void StartOperations(Vault vaultPersistent)
        {
            PermanentVault = vaultPersistent;
            ApplyConfiguration(true);
        }

        protected override void StartApplication() { }

        protected virtual IEnumerable<ValidationFinding> CustomValidation(Vault vault, TConfiguration config) => Enumerable.Empty<ValidationFinding>();

        public override IEnumerable<IDashboardContent> GetStatusDashboardRootItems(IConfigurationRequestContext context) =>
            new List<IDashboardContent> { GetApplicationOverviewDashboardContent(context) };

        public virtual IDashboardContent GetApplicationOverviewDashboardContent(IConfigurationRequestContext context)
        {
            // The application is the class right above this base; a subclass of it (a test's) keeps its name.
            var type = GetType();
            while (type.BaseType != typeof(ConfigurableVaultApplicationBase<TConfiguration>))
                type = type.BaseType;
            var name = type.Assembly.GetName();
            var status = License?.LicenseStatus.ToString().Replace("MFApplicationLicenseStatus", "") ?? "Not installed";
            return new DashboardPanelEx
            {
                Title = name.Name.EscapeXmlForDashboard(),
                InnerContent = new DashboardCustomContent($"<p>Version: {name.Version}</p><p>Licence: {status.EscapeXmlForDashboard()}</p>")
            };
        }

        /// <summary>Every task processor but those hidden, with its latest outcome.</summary>
        public virtual IDashboardContent GetAsynchronousOperationDashboardContent(IConfigurationRequestContext context)
        {
            var table = new DashboardTable();
            table.AddRow(DashboardTableRowType.Header).AddCells("Operation", "Queue", "Latest result", "Details");
            var shown = TaskManager.Processors
                .Where(p => p.Method.GetCustomAttribute<HideOnDashboardAttribute>() == null)
                .Select(p => (p.Processor, Show: p.Method.GetCustomAttribute<ShowOnDashboardAttribute>()))
                .OrderBy(p => p.Show?.Order ?? int.MaxValue).ThenBy(p => p.Processor.TaskType);
            foreach (var (processor, show) in shown)
            {
                var latest = TaskManager.Outcomes.LastOrDefault(o => o.QueueId == processor.QueueId && o.TaskType == processor.TaskType);
                table.AddRow().AddCells(
                    (show?.Name ?? processor.TaskType).EscapeXmlForDashboard(), processor.QueueId.EscapeXmlForDashboard(),
                    latest == null ? "Never run" : $"{latest.Result} ({latest.Finished.ToTimeOffset(FormattingExtensionMethods.DateTimeRepresentationOf.LastRun)})",
                    (latest?.Details ?? "").EscapeXmlForDashboard());
            }
            return new DashboardPanelEx { Title = "Asynchronous Operations", InnerContent = table };
        }

        public virtual IDashboardContent GetLoggingDashboardContent(IConfigurationRequestContext context)
        {
            var logging = (Configuration as IConfigurationWithLoggingConfiguration)?.GetLoggingConfiguration();
            var text = logging?.Enabled == true && !string.IsNullOrWhiteSpace(logging.LogFile)
                ? $"Logging is enabled. Log file: {logging.LogFile.EscapeXmlForDashboard()}"
                : "Logging is disabled.";
            return new DashboardPanelEx { Title = "Logging", InnerContent = new DashboardCustomContent($"<p>{text}</p>") };
        }

        internal override void LoadConfiguration(string json) => Configuration = Deserialize(json);

        /// <summary>Validates, applies and reports a new configuration; returns the reasons it was refused, if any.</summary>
        internal override List<string> SaveConfiguration(string json)
        {
            var configuration = Deserialize(json);
            var errors = CustomValidation(PermanentVault, configuration)
                .Where(f => f.Type == ValidationFindingType.Error).Select(f => f.ToString()).ToList();
            errors.AddRange(ConditionalRequirementErrors(configuration, ""));
            if (errors.Any())
                return errors;
            var old = Configuration;
            Configuration = configuration;
            try
            {
                OnConfigurationUpdated(old, true, true);
                return errors;
            }
            catch (Exception e)
            {
                Configuration = old;
                ApplyConfiguration(false);
                return new List<string> { e.Message };
            }
        }

        internal override void QueueRecurringOperationNow(string taskType)
        {
            var operation = RecurringOperations(typeof(TConfiguration), Configuration).FirstOrDefault(r => r.Attribute.TaskType == taskType);
            if (operation.Attribute == null)
                throw new InvalidOperationException($"No recurring operation has task type {taskType}.");
            TaskManager.AddTask(PermanentVault, operation.Attribute.QueueId, taskType, new TaskDirective());
        }

        private static TConfiguration Deserialize(string json) => JsonConvert.DeserializeObject<TConfiguration>(json ?? "{}") ?? new TConfiguration();

        /// <summary>Applies the current configuration's logging and recurring schedules; startup also queues the operations that run on vault start-up.</summary>
        private void ApplyConfiguration(bool startup)
        {
            ApplyLoggingConfiguration();
            ScheduleRecurringOperations(startup);
        }

        private void ApplyLoggingConfiguration()
        {
            var logging = (Configuration as IConfigurationWithLoggingConfiguration)?.GetLoggingConfiguration();
            var json = JsonConvert.SerializeObject(logging);
            if (json == appliedLoggingConfiguration) return;
            appliedLoggingConfiguration = json;
            LogManager.Current.Initialize(logging);
        }

        private void ScheduleRecurringOperations(bool startup)
        {
            lock (timers)
            {
                timers.ForEach(t => t.Dispose());
                timers.Clear();
                foreach (var (attribute, frequency) in RecurringOperations(typeof(TConfiguration), Configuration))
                {
                    var interval = frequency?.Interval;
                    // Only the interval form of a frequency is read here, so a frequency with no
                    // interval, such as a daily schedule, never gets a timer and its operation is
                    // never queued in this stub, whereas the framework also runs scheduled
                    // recurrences.
                    if (interval == null || interval.Interval <= TimeSpan.Zero) continue;
                    if (startup && interval.RunOnVaultStartup)
                        TaskManager.AddTask(PermanentVault, attribute.QueueId, attribute.TaskType, new TaskDirective());
                    timers.Add(new Timer(_ => TaskManager.AddTask(PermanentVault, attribute.QueueId, attribute.TaskType, new TaskDirective()),
                        null, interval.Interval, interval.Interval));
                }
            }
        }

        /// <summary>Each recurring operation of the configuration type, nested settings included, with its configured frequency.</summary>
        private static IEnumerable<(RecurringOperationConfigurationAttribute Attribute, Frequency Frequency)> RecurringOperations(Type type, object owner)
        {
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = owner == null || property.GetIndexParameters().Length > 0 ? null : property.GetValue(owner);
                var attribute = property.GetCustomAttribute<RecurringOperationConfigurationAttribute>();
                if (attribute != null)
                    yield return (attribute, value as Frequency);
                else if (property.PropertyType.GetCustomAttribute<DataContractAttribute>() != null && property.PropertyType != type)
                    foreach (var nested in RecurringOperations(property.PropertyType, value))
                        yield return nested;
            }
        }

        /// <summary>The [RequireWhen] members, asked of their owners, that are required and empty.</summary>
        private static IEnumerable<string> ConditionalRequirementErrors(object owner, string path)
        {
            if (owner?.GetType().GetCustomAttribute<DataContractAttribute>() == null) yield break;
            foreach (var property in owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(owner);
                var requireWhen = property.GetCustomAttribute<RequireWhenAttribute>();
                if (requireWhen != null)
                {
                    var requirement = (IConditionalRequirement)Activator.CreateInstance(requireWhen.Requirement);
                    var empty = value == null || (value is IEnumerable e && value is not string && !e.Cast<object>().Any());
                    if (empty && requirement.IsRequired(owner))
                        yield return $"{path}{property.Name} is required: {requirement.Description}";
                }
                if (property.GetCustomAttribute<DataMemberAttribute>() != null)
                    foreach (var error in ConditionalRequirementErrors(value, $"{path}{property.Name}."))
                        yield return error;
            }
        }
    }
}
