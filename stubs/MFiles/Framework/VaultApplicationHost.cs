// Stand-in for the M-Files server's part: hosts one vault application in one in-memory vault. It loads the
// configuration, starts the application, saves configurations, runs dashboard commands, raises vault events,
// runs the task queues and renders the status dashboard. Not the vendor's server; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Extensions;
using MFilesAPI;

namespace MFiles.VAF.Hosting
{
    public class VaultApplicationHost
    {
        public VaultApplicationHost(VaultApplicationBase application, Vault vault, string configurationJson)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
            Vault = vault ?? throw new ArgumentNullException(nameof(vault));
            application.LoadConfiguration(configurationJson);
            application.StartOperations(vault);
            application.StartApplicationForHost();
        }

        public VaultApplicationBase Application { get; }
        public Vault Vault { get; }
        private IConfigurationRequestContext Context => new ConfigurationRequestContext { Vault = Vault };

        /// <summary>Runs the dashboard command with the ID; returns its message, or its error.</summary>
        public (bool Succeeded, string Message) RunCommand(string commandId)
        {
            var command = Application.GetCommands(Context)?.FirstOrDefault(c => c.ID == commandId);
            if (command == null) return (false, $"No command {commandId}.");
            var client = new ClientOperations();
            try
            {
                command.Execute?.Invoke(Context, client);
                return (true, string.Join(" ", client.Messages));
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }

        /// <summary>Validates and applies a configuration; returns the reasons it was refused, none when it was applied.</summary>
        public List<string> SaveConfiguration(string configurationJson) => Application.SaveConfiguration(configurationJson);

        public void CheckIn(int type, int id) => Raise(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, Latest(type, id));

        public void Delete(int type, int id)
        {
            Find(type, id).Deleted = true;
            Raise(MFEventHandlerType.MFEventHandlerAfterDeleteObject, Latest(type, id));
        }

        public void Destroy(int type, int id)
        {
            var obj = Find(type, id);
            Vault.Objects.Remove(obj);
            Raise(MFEventHandlerType.MFEventHandlerAfterDestroyObject, new ObjVer { Type = type, ID = id, Version = obj.Versions.Count });
        }

        /// <summary>Queues the recurring operation with the task type at once, as the dashboard's run-now does.</summary>
        public void RunNow(string taskType) => Application.QueueRecurringOperationNow(taskType);

        /// <summary>Runs the queued tasks until the queues are idle; returns their outcomes.</summary>
        public List<TaskOutcome> RunTasks() => Application.TaskManager.RunUntilIdle();

        /// <summary>Lets timers fire for the time given, then runs the queued tasks.</summary>
        public List<TaskOutcome> Wait(TimeSpan time)
        {
            System.Threading.Thread.Sleep(time);
            return RunTasks();
        }

        public string DashboardHtml() =>
            "<html><body>" + string.Concat(Application.GetStatusDashboardRootItems(Context).Where(c => c != null).Select(c => c.ToXmlString())) + "</body></html>";

        private VaultObject Find(int type, int id) => Vault.FindObject(type, id) ?? throw new InvalidOperationException($"Object {type}-{id} not found.");

        private ObjVer Latest(int type, int id) => new ObjVer { Type = type, ID = id, Version = Find(type, id).Versions.Count };

        private void Raise(MFEventHandlerType eventType, ObjVer objVer)
        {
            var environment = new EventHandlerEnvironment { Vault = Vault, ObjVer = objVer, ObjVerEx = new ObjVerEx(Vault, objVer) };
            foreach (var method in Application.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(m => m.GetCustomAttributes<EventHandlerAttribute>().Any(a => a.EventType == eventType)))
            {
                try { method.Invoke(Application, new object[] { environment }); }
                catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            }
        }
    }
}
