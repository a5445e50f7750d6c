/*
 * Hosts a vault application that mirrors vault objects into external connections through Microsoft
 * Graph, with one connection per configured slot. Dashboard commands and configuration checks only
 * enqueue task directives. The task processors on the on-demand, events and scheduled queues then
 * look up the connection ID in the current configuration and call the Try* helpers. Those helpers
 * use services resolved from the Autofac container and record progress in the shared connection
 * state. Check-in, delete and destroy event handlers enqueue a per-object sync or delete task for
 * each Active connection. StartApplication must build the container first; until it does, every
 * resolve throws FatalException.
 */
using GraphConnector.Configuration;
using GraphConnector.Dashboard;
using GraphConnector.Exceptions;
using GraphConnector.Helpers;
using GraphConnector.Models;
using GraphConnector.Services;
using GraphConnector.Services.Sync;
using GraphConnector.Tasks;
using MFiles.VAF;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Dashboards;
using MFilesAPI;
using Microsoft.Graph.Models.ODataErrors;
using NLog;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Autofac;
using ExternalConnectionState = Microsoft.Graph.Models.ExternalConnectors.ConnectionState;

namespace GraphConnector;

/// <summary>
/// Main Vault application class.
/// </summary>
public class VaultApplication : ConfigurableVaultApplicationBase<AppConfiguration>
{
    /// <summary>
    /// Built once in StartApplication. If startup fails it stays null, every container?.Resolve
    /// below yields null, and the code throws FatalException, so no Graph work runs without it.
    /// </summary>
    private IContainer container;

    /// <summary>
    /// Each sync stores its start time minus this margin. For example, a sync starting at 10:00:00
    /// UTC is stored as 09:59:00, so a later quick sync from that mark also covers objects changed
    /// just before or during the earlier sync.
    /// </summary>
    private const int ClockSkewSeconds = 60;

    /// <summary>
    /// The TaskQueue attribute on the constant registers the queue with the VAF extensions task
    /// manager; all three queues process concurrently.
    /// </summary>
    [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent)]
    private const string ScheduledQueueId = Constants.Queues.Scheduled;
    [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent)]
    private const string OnDemandQueueId = Constants.Queues.OnDemand;
    /// <summary>
    /// Per-object tasks raised by vault events use this queue and may run up to 100 at once, so a
    /// burst of check-ins is handled in parallel.
    /// </summary>
    [TaskQueue(Behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent, MaxConcurrency = 100)]
    private const string EventsQueueId = Constants.Queues.Events;

    /// <summary>
    /// Each task-type constant pairs with a TaskProcessor method below. AclSyncTaskType is used on
    /// both the on-demand and the scheduled queue, each with its own processor.
    /// </summary>
    private const string OnDemandCreateTaskType = Constants.TaskTypes.OnDemandCreate;
    private const string OnDemandRegisterSchemaTaskType = Constants.TaskTypes.OnDemandRegisterSchema;
    private const string OnDemandSyncDataTaskType = Constants.TaskTypes.OnDemandSyncData;
    private const string OnDemandPurgeDataTaskType = Constants.TaskTypes.OnDemandPurgeData;
    private const string OnDemandDestroyTaskType = Constants.TaskTypes.OnDemandDestroy;
    private const string AclSyncTaskType = Constants.TaskTypes.AclSync;
    private const string SyncItemTaskType = Constants.TaskTypes.SyncItem;
    private const string DeleteItemTaskType = Constants.TaskTypes.DeleteItem;
    private const string DeleteNonMatchingItemsTaskType = Constants.TaskTypes.DeleteNonMatchingAdditionalSearchItems;
    private const string FullSyncAllTaskType = Constants.TaskTypes.FullSyncAll;
    private const string QuickSyncAllTaskType = Constants.TaskTypes.QuickSyncAll;

    #region Dashboard on-demand action

    /// <summary>
    /// Adds six commands per connection slot, from 0 to MaxNoConnections - 1, after any base
    /// commands. With two slots this adds twelve commands whose IDs end in 0 or 1; that suffix is
    /// how a dashboard button maps back to its slot.
    /// </summary>
    public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
    {
        // The base may return null; copying into a new list lets the commands be appended either
        // way.
        var customCommands = new List<CustomDomainCommand>(base.GetCommands(context) ?? new List<CustomDomainCommand>());

        for (var i = 0; i < AppConfiguration.MaxNoConnections; i++)
        {
            customCommands.Add(CreateDashboardCommand(i));
            customCommands.Add(RegisterSchemaDashboardCommand(i));
            customCommands.Add(SyncAclDashboardCommand(i));
            customCommands.Add(SyncDataDashboardCommand(i));
            customCommands.Add(PurgeDataDashboardCommand(i));
            customCommands.Add(DeleteDashboardCommand(i));
        }

        return customCommands;
    }
    /// <summary>
    /// Every command builder here follows one pattern: check the licence, vault and TaskManager,
    /// enqueue a ConnectionTaskDirective holding only the slot index, then tell the user. The
    /// processor reads the connection ID from the configuration current when it runs, not when the
    /// button was clicked.
    /// </summary>
    private CustomDomainCommand CreateDashboardCommand(int index)
    {
        return new CustomDomainCommand
        {
            ID = $"{Constants.Commands.Create}{index}",
            DisplayName = "Activate Connection",
            HelpText = "Creates the connection, registers its schema and performs initial user groups sync",
            ConfirmMessage = $"Are you sure you want to create & activate connection with configured schema?",
            Execute = (c, o) =>
            {
                // Throwing here aborts the command before anything is queued, so an unlicensed
                // vault never starts Graph work from the dashboard.
                if (!IsLicensed)
                    throw new FatalException("You need a valid license to perform this action!");
                if (c?.Vault == null) throw new FatalException("Vault is null.");
                if (TaskManager == null) throw new FatalException("Task Manager is null.");

                // OnDemandCreateTask queues schema registration itself once creation and group
                // sync succeed, so this single task covers the whole activation.
                TaskManager.AddTask(c.Vault, OnDemandQueueId, OnDemandCreateTaskType,
                    new ConnectionTaskDirective(index));

                o?.ShowMessage("Creation will start shortly. Check logs for details.");
            }
        };
    }
    private CustomDomainCommand RegisterSchemaDashboardCommand(int index)
    {
        return new CustomDomainCommand
        {
            ID = $"{Constants.Commands.RegisterSchema}{index}",
            DisplayName = "Register Schema",
            HelpText = "Registers schema for this connection",
            ConfirmMessage = $"Are you sure you want to register configured schema for the connection?",
            Execute = (c, o) =>
            {
                if (!IsLicensed)
                    throw new FatalException("You need a valid license to perform this action!");
                if (c?.Vault == null) throw new FatalException("Vault is null.");
                if (TaskManager == null) throw new FatalException("Task Manager is null.");

                TaskManager.AddTask(c.Vault, OnDemandQueueId, OnDemandRegisterSchemaTaskType,
                    new ConnectionTaskDirective(index));

                o?.ShowMessage("Schema registration will start shortly. Check logs for details.");
            }
        };
    }
    private CustomDomainCommand SyncDataDashboardCommand(int index)
    {
        return new CustomDomainCommand
        {
            ID = $"{Constants.Commands.SyncData}{index}",
            DisplayName = "Sync Data",
            HelpText = "Syncs data for connection",
            ConfirmMessage = $"Are you sure you want to sync all data for this connection? On large vaults this can take a long time.",
            Execute = (c, o) =>
            {

                if (!IsLicensed)
                    throw new FatalException("You need a valid license to perform this action!");
                if (c?.Vault == null) throw new FatalException("Vault is null.");
                if (TaskManager == null) throw new FatalException("Task Manager is null.");

                TaskManager.AddTask(c.Vault, OnDemandQueueId, OnDemandSyncDataTaskType,
                    new ConnectionTaskDirective(index));

                o?.ShowMessage("Sync will start shortly. Check logs for details.");
            }
        };
    }
    /// <summary>
    /// The on-demand processor for this task type syncs ACLs for every Active connection; it does
    /// not read the slot index carried in the directive.
    /// </summary>
    private CustomDomainCommand SyncAclDashboardCommand(int index)
    {
        return new CustomDomainCommand
        {
            ID = $"{Constants.Commands.SyncAcls}{index}",
            DisplayName = "Sync ACLs",
            HelpText = "Syncs access control lists for connection",
            ConfirmMessage = $"Are you sure you want to sync all ACLs for this connection?",
            Execute = (c, o) =>
            {
                if (!IsLicensed)
                    throw new FatalException("You need a valid license to perform this action!");
                if (c?.Vault == null) throw new FatalException("Vault is null.");
                if (TaskManager == null) throw new FatalException("Task Manager is null.");

                TaskManager.AddTask(c.Vault, OnDemandQueueId, AclSyncTaskType,
                    new ConnectionTaskDirective(index));

                o?.ShowMessage("Sync will start shortly. Check logs for details.");
            }
        };
    }
    /// <summary>
    /// Purge removes the connection's items but keeps the connection and its schema; the Delete All
    /// command below removes the connection itself.
    /// </summary>
    private CustomDomainCommand PurgeDataDashboardCommand(int index)
    {
        return new CustomDomainCommand
        {
            ID = $"{Constants.Commands.PurgeData}{index}",
            DisplayName = "Purge Data",
            HelpText = "Purges data from connection",
            ConfirmMessage = $"Are you sure you want to purge data from this connection?",
            Execute = (c, o) =>
            {

                if (!IsLicensed)
                    throw new FatalException("You need a valid license to perform this action!");
                if (c?.Vault == null) throw new FatalException("Vault is null.");
                if (TaskManager == null) throw new FatalException("Task Manager is null.");

                TaskManager.AddTask(c.Vault, OnDemandQueueId, OnDemandPurgeDataTaskType,
                    new ConnectionTaskDirective(index));

                o?.ShowMessage("Purge will start shortly. Check logs for details.");
            }
        };
    }
    /// <summary>
    /// The destroy processor checks the shared state first, so clicking this while the connection
    /// is in a state that forbids deletion yields a failed task rather than an error dialog.
    /// </summary>
    private CustomDomainCommand DeleteDashboardCommand(int index)
    {
        return new CustomDomainCommand
        {
            ID = $"{Constants.Commands.Delete}{index}",
            DisplayName = "Delete All",
            HelpText = "Deletes the connection, schema and all its data and user groups",
            ConfirmMessage = $"Are you sure you want to delete the connection, schema, all its data and user groups?",
            Execute = (c, o) =>
            {
                if (!IsLicensed)
                    throw new FatalException("You need a valid license to perform this action!");
                if (c?.Vault == null) throw new FatalException("Vault is null.");
                if (TaskManager == null) throw new FatalException("Task Manager is null.");

                TaskManager.AddTask(c.Vault, OnDemandQueueId, OnDemandDestroyTaskType,
                    new ConnectionTaskDirective(index));

                o?.ShowMessage("Delete operation will start shortly. Check logs for details.");
            }
        };
    }

    #endregion Dashboard on-demand action
    
    /// <summary>
    /// A static copy that hides the base member, so code without the application instance can read
    /// settings. It is set at startup and after each update that passes the checks.
    /// </summary>
    public static new AppConfiguration? ApplicationConfiguration { get; private set; }
    /// <summary>
    /// Connection details are checked before the schema, so for a connection in a restricted state
    /// a changed ID or name is reported before any property difference.
    /// </summary>
    protected override void OnConfigurationUpdated(AppConfiguration? oldConfiguration, bool isValid, bool updateExternals)
    {
        // The checks compare the new configuration against oldConfiguration and throw to reject an
        // invalid change, before the base call applies it.
        OnConnectionDetailsChanged(oldConfiguration);
        // Unlike the slot-based detail check, this one finds the old settings by each connection's
        // own ID.
        OnSchemaChanged(oldConfiguration);

        base.OnConfigurationUpdated(oldConfiguration, isValid, updateExternals);

        // The static copy follows only a configuration that passed the checks above, so services
        // never read a rejected one.
        ApplicationConfiguration = Configuration;
    }
    /// <summary>
    /// For each connection whose state forbids schema changes, adding, removing or changing a
    /// property throws and rejects the update. The comparison is positional, so reordering two
    /// properties also counts as a change. No check is made if the ID is absent from the old
    /// configuration or if either property list is null.
    /// </summary>
    private void OnSchemaChanged(AppConfiguration? oldConfiguration)
    {
        foreach(var connectionSettings in Configuration?.GetConnectionSettings() ?? Array.Empty<ConnectionSettings>())
        {
            if(connectionSettings == null) continue;
            
            // Resolved inside the loop, so without a container the first non-null entry throws and
            // the whole update is rejected.
            var sharedStateService =  container?.Resolve<IConnectionSharedStateService>()
                                      ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
            
            if(!sharedStateService.GetConnectionState(connectionSettings.Id, PermanentVault).AllowsSchemaChange())
            {
                var oldProperties = oldConfiguration
                    ?.TryGetConnectionSettings(connectionSettings.Id)
                    ?.GetProperties(PermanentVault)?.ToList();
                var newProperties = connectionSettings.GetProperties(PermanentVault)?.ToList();

                if (oldProperties != null && newProperties != null)
                {
                    // Old [A, B] against new [A, B, C] fails here. Old [A, B] against new [B, A]
                    // passes here but fails the element check below.
                    if (oldProperties.Count!= newProperties.Count)
                    {
                        throw new InvalidOperationException($"Properties cannot be added or removed because schema for connection {connectionSettings.Id} is already registered!");
                    }
                    for (var i = 0; i < oldProperties.Count; i++)
                    {
                        // Uses the property type's != operator, so what counts as a change depends
                        // on how that type defines equality.
                        if (oldProperties[i] != newProperties[i])
                        {
                            throw new InvalidOperationException($"Properties cannot be modified because schema for connection {connectionSettings.Id} is already registered!");
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Walks the new connection list by slot and compares each entry with the old setting in the
    /// same slot. When the state forbids detail changes, the ID, name, description and object type
    /// must stay the same, and the additional search conditions must be non-empty. The conditions
    /// may change, but a change queues a cleanup task.
    /// </summary>
    private void OnConnectionDetailsChanged(AppConfiguration? oldConfiguration)
    {
        var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                 ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");

        // The slot counter advances before the null check, so it stays aligned with list positions
        // even when an entry is null.
        var slot = 0;
        foreach(var connectionSettings in Configuration?.GetConnectionSettings() ?? Array.Empty<ConnectionSettings>())
        {
            // The previous settings are those of the same slot, and the state is that of their
            // connection, so a changed ID is compared against the connection it would replace.
            var oldConnectionSettings = oldConfiguration?.GetConnectionSettings(slot++);
            if(connectionSettings == null) continue;
            
            // If the slot had no old settings, the new ID's state is looked up, but the inner
            // checks are skipped anyway.
            if (!sharedStateService.GetConnectionState(oldConnectionSettings?.Id ?? connectionSettings.Id, PermanentVault).AllowsConnectionDetailsChange())
            {
                if (oldConnectionSettings != null)
                {
                    if(oldConnectionSettings.Id != connectionSettings.Id)
                        throw new InvalidOperationException("Connection id cannot be changed after connection has been created!");
                    if(oldConnectionSettings.Name != connectionSettings.Name || oldConnectionSettings.Description != connectionSettings.Description)
                        throw new InvalidOperationException($"Connection {oldConnectionSettings.Id} already exists and cannot be changed!");
                    if(oldConnectionSettings.ObjectType?.ID != connectionSettings.ObjectType?.ID)
                        throw new InvalidOperationException($"Connection {oldConnectionSettings.Id} already exists and cannot be changed!");
                    // An empty or missing condition list is rejected outright, even if the old
                    // list was also empty.
                    if(connectionSettings.AdditionalSearchConditions == null || connectionSettings.AdditionalSearchConditions.Count == 0)
                        throw new InvalidOperationException($"Connections {oldConnectionSettings.Id} additional settings cannot be removed or set without any conditions!");
                    if (!MFilesSearchHelpers.SearchConditionsEqual(oldConnectionSettings.AdditionalSearchConditions,
                            connectionSettings.AdditionalSearchConditions))
                    {
                        // Queued while the update is still being validated, before the base class
                        // applies it. The directive carries the old settings so the task can find
                        // items that matched only the old conditions.
                        TaskManager.AddTask(PermanentVault, EventsQueueId, DeleteNonMatchingItemsTaskType,
                            new ConnectionSettingsTaskDirective(oldConnectionSettings));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Registers the connection's schema with Graph and waits for the result, moving the shared
    /// state through request, start (with an operation ID), then success or failure. If a
    /// registration is already under way (state RegisteringSchema or a stored operation ID), it
    /// waits on that operation instead of sending the schema again. It returns false for a
    /// disallowed state, a missing operation ID or any exception; only the exception paths set the
    /// failure state.
    /// </summary>
    private bool TryRegisterSchema(string connectionId, Vault vault)
    {
        string vaultId = null;
        // The GUID is used only for logging scopes, so a failing GetGUID falls back to an empty
        // string instead of stopping the registration.
        try { vaultId = vault?.GetGUID(); } catch { vaultId = string.Empty; }
        var instanceId = connectionId ?? "";
        var sharedStateService =  container?.Resolve<IConnectionSharedStateService>()
                                  ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");

        // The InstanceId pushed here feeds the per-instance log file name set up in
        // StartOperations, so these lines land in the connection's own log file.
        using (ScopeContext.PushProperty("VaultId", vaultId ?? string.Empty))
        using (ScopeContext.PushProperty("ConnectionId", connectionId))
        using (ScopeContext.PushProperty("InstanceId", instanceId))
        using (var context = Logger?.BeginLoggingContext($"{instanceId}"))
        {
            var currentState = sharedStateService.GetConnectionState(connectionId, vault);
            context?.Info($"Starting schema registration. Current connection state: {currentState}");

            if (!currentState.AllowsSchemaRegistration())
            {
                var message = $"Schema registration not allowed in current state {currentState}" +
                              $" for connection";
                context?.Warn($"{message}");
                return false;
            }

            context?.Info($"Connection state {currentState} allows schema registration. Proceeding.");

            try
            {
                var svc = container?.Resolve<ISchemaService>()
                          ?? throw new InvalidOperationException(
                              $"Unable to resolve {typeof(ISchemaService)}");

                var operationId = sharedStateService.GetSchemaRegistrationOperationId(connectionId, vault);
                context?.Info($"Existing schema registration operation ID: {operationId ?? "(none)"}");

                // A new request needs both conditions. The state RegisteringSchema alone, or a
                // stored operation ID alone, means an earlier request may still be running, so the
                // code resumes instead.
                if (currentState != ConnectionState.RegisteringSchema && operationId == null)
                {
                    context?.Info($"No registration in progress. Initiating new schema registration.");
                    // The state is set before the Graph call, so if the process stops mid-request
                    // the connection still shows as registering.
                    sharedStateService.SetStateOnSchemaRegistrationRequest(connectionId, vault);

                    context?.Info($"Connection state updated to indicate schema registration request.");
                    context?.Info($"Sending schema to Microsoft Graph.");

                    operationId = svc.RequestSchemaRegistration(connectionId, vault);

                    context?.Info($"Schema registration request accepted. Operation ID: {operationId}");
                    // The operation ID is stored as soon as Graph accepts the request, so a later
                    // run takes the resume branch instead of sending the schema again.
                    sharedStateService.SetStateOnSchemaRegistrationRequestStart(connectionId, operationId, vault);

                    context?.Info($"Connection state updated with operation ID to track progress.");
                }
                else
                {
                    context?.Info($"Resuming in-progress schema registration. Operation ID:{operationId}");
                }

                // Reached when the state is RegisteringSchema but no operation ID was stored. The
                // state is left as it is for manual correction.
                if (operationId == null)
                {
                    string message =
                        $"Cannot get schema registration operation status for connection" +
                        $"! Please check and adjust state manually.";

                    context?.Warn($"{message}");
                    return false;
                }

                context?.Info($"Waiting for schema registration operation {operationId} to complete.");
                // Blocks the task thread until the service returns. If it throws, the catch blocks
                // below mark the registration as failed.
                svc.WaitForSchemaRegistrationToComplete(connectionId, operationId);

                context?.Info($"Schema registration operation {operationId} completed successfully.");
                sharedStateService.SetStateOnSchemaRegistrationSuccess(connectionId, vault);

                context?.Info($"Connection state updated to Active. Schema registration finished.");
                return true;
            }
            catch (ODataError odee)
            {
                string message =
                    $"Error registering schema for connection " +
                    $"{odee.Error?.Code}: {odee.Error?.Message}";

                context?.Error(odee, $"{message}");
                sharedStateService.SetStateOnSchemaRegistrationFailure(connectionId, vault);

                return false;
            }
            catch (Exception e)
            {
                string message =
                    $"Error registering schema for connection" +
                    $" {e.Message}: {e.InnerException}";

                context?.Error(e, $"{message}");
                sharedStateService.SetStateOnSchemaRegistrationFailure(connectionId, vault);

                return false;
            }
        }
    }
    /// <summary>
    /// Fetches the connection from Graph and returns true only when its state is Ready. A Draft
    /// connection with requireSchemaRegistered set returns false and leaves the state alone. Any
    /// other non-null state, including Draft when registration is not required, also records a
    /// retrieval error in the shared state. A null result or an exception returns false without
    /// touching the state.
    /// </summary>
    private bool TryGetConnection(string connectionId, Vault vault, bool requireSchemaRegistered)
    {
        string vaultId = null;
        try { vaultId = vault?.GetGUID(); } catch { vaultId = string.Empty; }
        var instanceId = connectionId ?? "";
        using (ScopeContext.PushProperty("VaultId", vaultId ?? string.Empty))
        using (ScopeContext.PushProperty("ConnectionId", connectionId))
        using (ScopeContext.PushProperty("InstanceId", instanceId))
        using (var context = Logger?.BeginLoggingContext($"{instanceId}"))
        {
            try
            {
                var graphService = container?.Resolve<IGraphService>()
                                   ?? throw new FatalException($"Unable to resolve {typeof(IGraphService)}");
                // The async Graph call is waited on synchronously because the callers are
                // synchronous task methods. A null task gives a null connection, which ends in the
                // "state is unknown" branch.
                var connection = graphService.GetConnectionAsync(connectionId)?.GetAwaiter().GetResult();

                var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                    ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
                
                if(connection?.State == ExternalConnectionState.Ready)
                {
                    context?.Info($"Connection {connectionId} is Ready.");    
                    return true;
                }
                
                if (connection != null && requireSchemaRegistered && connection.State == ExternalConnectionState.Draft)
                {
                    string message =
                        $"Error getting connection. Schema for connection is not registered yet.";

                    context?.Warn($"{message}");
                    return false;
                }

                if (connection != null)
                {
                    context?.Warn($"Error getting connection. Connection state is {connection.State}");
                    sharedStateService.SetStateOnConnectionRetrievalError(connectionId, vault);
                    return false;
                }

                context?.Warn($"Error getting connection {connectionId}. Connection state is unknown.");
                return false;
            }
            catch(ODataError odee)
            {
                context?.Warn(odee, $"Error getting connection. {odee.Error?.Code}: {odee.Error?.Message}");
                return false;
            }
            catch(Exception e)
            {
                context?.Warn(e, $"Error getting connection. {e.Message}. {e.InnerException}");
                return false;
            }
        }
    }
    /// <summary>
    /// Creates the Graph connection using the name and description from the connection's settings,
    /// marking the shared state at request start and on success. Any exception sets the
    /// create-error state and returns false, so OnDemandCreateTask stops before group sync.
    /// </summary>
    private bool TryCreateConnection(string connectionId)
    {
        string vaultId = null;
        try { vaultId = PermanentVault?.GetGUID(); } catch { vaultId = string.Empty; }
        var instanceId = connectionId ?? "";
        var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
            ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");

        using (ScopeContext.PushProperty("VaultId", vaultId ?? string.Empty))
        using (ScopeContext.PushProperty("ConnectionId", connectionId))
        using (ScopeContext.PushProperty("InstanceId", instanceId))
        using (Logger?.BeginLoggingContext($"{instanceId}"))
        {
            try
            {
                // Looks the settings up by ID rather than slot. A missing ID returns false before
                // any state change.
                var connectionSettings = Configuration?.GetConnectionSettings(connectionId);
                if (connectionSettings == null)
                {
                    Logger?.Warn($"Cannot get configuration for connection {connectionId}");
                    return false;
                }

                // Marked before the Graph call, so the shared state shows a request in flight
                // while the call runs.
                sharedStateService.SetStateOnCreateRequestStart(connectionId, PermanentVault);
                var graphService = container?.Resolve<IGraphService>()
                                   ?? throw new FatalException($"Unable to resolve {typeof(IGraphService)}");
                graphService.CreateConnectionAsync(connectionId, connectionSettings.Name, connectionSettings.Description)?.GetAwaiter().GetResult();

                sharedStateService.SetStateOnCreateRequestSuccess(connectionId, PermanentVault);
                Logger?.Info($"Created connection {connectionId}");
                return true;
            }
            catch(ODataError odee)
            {
                Logger?.Warn(odee, $"Error creating connection. {odee.Error?.Code}: {odee.Error?.Message}");
                sharedStateService.SetStateOnConnectionCreateRequestError(connectionId, PermanentVault);
                return false;
            }
            catch (Exception e)
            {
                Logger?.Warn(e, $"Error creating connection. {e.Message}. {e.InnerException}");
                sharedStateService.SetStateOnConnectionCreateRequestError(connectionId, PermanentVault);
                return false;
            }
        }
    }
    /// <summary>
    /// Deletes the whole Graph connection, items included, and records success or error in the
    /// shared state. The check that the state allows deletion is done by OnDemandDestroyAllTask
    /// before this is called.
    /// </summary>
    private bool TryDeleteConnection(string connectionId)
    {
        string vaultId = null;
        try { vaultId = PermanentVault?.GetGUID(); } catch { vaultId = string.Empty; }
        var instanceId = connectionId ?? "";
        var connSharedState = container?.Resolve<IConnectionSharedStateService>()
                           ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");

        using (ScopeContext.PushProperty("VaultId", vaultId ?? string.Empty))
        using (ScopeContext.PushProperty("ConnectionId", connectionId))
        using (ScopeContext.PushProperty("InstanceId", instanceId))
        using (var context = Logger?.BeginLoggingContext($"{instanceId}"))
        {
            try
            {
                var graphService = container?.Resolve<IGraphService>()
                                   ?? throw new FatalException($"Unable to resolve {typeof(IGraphService)}");
                graphService.DeleteConnectionAsync(connectionId)?.GetAwaiter().GetResult();
                
                context?.Info($"Successfully destroyed all data for connection");
                
                connSharedState.SetStateOnConnectionDeleteRequestSuccess(connectionId, PermanentVault);
                return true;
            }
            catch (ODataError odee)
            {
                var message = $"Error destroying all data for connection. " +
                              $"{odee.Error?.Code}: {odee.Error?.Message}";
                context?.Error(odee, $"{message}");
                connSharedState.SetStateOnConnectionDeleteRequestError(connectionId, PermanentVault);
                return false;
            }
            catch (Exception e)
            {
                var message =
                    $"Error destroying all data for connection {e.Message}: {e.InnerException}";
                context?.Error(e, $"{message}");
                connSharedState.SetStateOnConnectionDeleteRequestError(connectionId, PermanentVault);
                return false;
            }
        }
    }
    /// <summary>
    /// Reads the last full and last quick sync timestamps from the shared state.
    /// DateTimeHelpers.LatestSync then picks the timestamp to return and reports whether it came
    /// from a quick sync. A null timestamp means neither is recorded, and callers treat that as
    /// "never synced".
    /// </summary>
    private void GetLastSyncTimestamp(string connectionId, out DateTime? timestamp)
    {
        string vaultId = null;
        try { vaultId = PermanentVault?.GetGUID(); } catch { vaultId = string.Empty; }
        var instanceId = connectionId ?? "";
        var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                 ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");

        using (ScopeContext.PushProperty("VaultId", vaultId ?? string.Empty))
        using (ScopeContext.PushProperty("ConnectionId", connectionId))
        using (ScopeContext.PushProperty("InstanceId", instanceId))
        using (var context = Logger?.BeginLoggingContext($"{instanceId}"))
        {
            var lastFullSync = sharedStateService.GetLastFullSyncTimestamp(connectionId, PermanentVault);
            var lastQuickSync = sharedStateService.GetLastQuickSyncTimestamp(connectionId, PermanentVault);

            DateTimeHelpers.LatestSync(lastFullSync, lastQuickSync, out timestamp, out var lastIsQuick);

            if (timestamp != null)
            {
                var message = $"Last data sync for connection occurred at {((DateTime)timestamp).ToString("O")}" +
                              $" and it was a {(lastIsQuick ? "quick" : "full")} sync";
                context?.Info($"{message}");
            }
            else
                context?.Info($"Data sync for connection " +
                            $"has never been executed successfully");
        }
    }
    /// <summary>
    /// Runs a bulk sync through the item sync service. With modifiedSince it syncs only items
    /// changed since that time; without it, it syncs all items. A null vault or an unreadable vault
    /// GUID throws FatalException to the caller. Graph and other errors during the sync are logged
    /// and return false.
    /// </summary>
    private bool TrySyncItems(string connectionId, Vault vault, DateTime? modifiedSince = null, bool onlyUpdateMatchingObjects = false)
    {
        if (vault == null)
        {
            throw new FatalException("Vault reference is null in TrySyncItems; cannot continue.");
        }

        string vaultId;
        try
        {
            vaultId = vault.GetGUID();
        }
        catch (Exception e)
        {
            throw new FatalException("Failed to get Vault GUID: " + e.Message, e);
        }

        if (string.IsNullOrWhiteSpace(vaultId))
        {
            throw new FatalException("Vault GUID is empty or null; cannot continue.");
        }

        var instanceId = connectionId ?? "";

        using (ScopeContext.PushProperty("VaultId", vaultId))
        using (ScopeContext.PushProperty("ConnectionId", connectionId))
        using (ScopeContext.PushProperty("InstanceId", instanceId))
        using (var context = Logger?.BeginLoggingContext($"{instanceId}"))
        {
            try
            {
                context?.Info($"Syncing items for connection");
                // A failed resolve here throws inside the try, so it is turned into a false result
                // rather than escaping.
                var bulkIngestionService = container?.Resolve<IExternalItemSyncService>()
                                           ?? throw new FatalException(
                                               $"Unable to resolve {typeof(IExternalItemSyncService)}");

                // A quick sync with a stored timestamp calls SyncItemsModifiedSince; a quick sync
                // with no timestamp, or any full sync, calls SyncAllItems.
                var bulkIngestionOk = modifiedSince != null
                    ? bulkIngestionService.SyncItemsModifiedSince(connectionId, vault, (DateTime)modifiedSince, onlyUpdateMatchingObjects)
                    : bulkIngestionService.SyncAllItems(connectionId, vault, onlyUpdateMatchingObjects);

                if (!bulkIngestionOk)
                {
                    string message = $"Not all items for connection were synced successfully. " +
                                     $"See logs for more details.";

                    context?.Warn($"{message}");
                    return false;
                }

                context?.Info($"Successfully synced items for connection");
                return true;
            }
            catch (ODataError odee)
            {
                var message = "Sync failed for " +
                              $"connection {instanceId}. {odee.Error?.Code}: {odee.Error?.Message} : {odee.Error?.InnerError}";

                context?.Warn(odee, $"{message}");
                return false;
            }
            catch (Exception e)
            {
                var message = $"Sync failed for connection" +
                              $" {instanceId}. {e.Message}. {e.InnerException}";

                context?.Warn(e, $"{message}");
                return false;
            }
        }
    }
    /// <summary>
    /// Removes all of the connection's items from Graph through the item sync service. The
    /// connection and its schema remain, and no shared state is changed.
    /// </summary>
    private bool TryDeleteItems(string connectionId, Vault vault)
    {
        string vaultId = null;
        try { vaultId = vault?.GetGUID(); } catch { vaultId = string.Empty; }
        var instanceId = connectionId ?? "";
        using (ScopeContext.PushProperty("VaultId", vaultId ?? string.Empty))
        using (ScopeContext.PushProperty("ConnectionId", connectionId))
        using (ScopeContext.PushProperty("InstanceId", instanceId))
        using (var context = Logger?.BeginLoggingContext($"{instanceId}"))
        {
            try
            {
                var bulkIngestionService = container?.Resolve<IExternalItemSyncService>()
                                           ?? throw new FatalException($"Unable to resolve {typeof(IExternalItemSyncService)}");
                
                var bulkIngestionOk = bulkIngestionService.DeleteAllItems(connectionId, vault);

                if (!bulkIngestionOk)
                {
                    string message = $"Not all items for connection were deleted successfully. " +
                                     $"See logs for more details.";

                    context?.Warn($"{message}");
                    return false;
                }

                context?.Info($"Successfully deleted items for connection {connectionId}");
                return true;
            }
            catch (ODataError odee)
            {
                var message = $"Deletion failed for connection." +
                              $" {odee.Error?.Code}: {odee.Error?.Message} : {odee.Error?.InnerError}";

                context?.Error(odee, $"{message}");
                return false;
            }
            catch (Exception e)
            {
                var message = $"Deletion failed for connection. {e.Message}. {e.InnerException}";

                context?.Error(e, $"{message}");
                return false;
            }
        }
    }

    #region Task processor methods

    #region Status Dashboard

    /// <summary>
    /// Each error of the configured connections is a finding, so an invalid configuration cannot be saved.
    /// </summary>
    protected override IEnumerable<ValidationFinding> CustomValidation(Vault vault, AppConfiguration config)
    {
        // Base findings come first, so the application's own errors are added after them.
        foreach (var finding in base.CustomValidation(vault, config) ?? Enumerable.Empty<ValidationFinding>())
            yield return finding;

        // ValidateConfiguredConnections runs only for a non-null config, and each error string
        // becomes a separate Error finding.
        if (config != null && !config.ValidateConfiguredConnections(vault, out var errors))
            foreach (var error in errors)
                yield return new ValidationFinding(ValidationFindingType.Error, nameof(AppConfiguration), error);
    }

    /// <inheritdoc />
    public override IEnumerable<IDashboardContent> GetStatusDashboardRootItems(IConfigurationRequestContext context)
    {
        // Without a valid, trial or grace-period licence, only the application overview is shown.
        var roots = new List<IDashboardContent>
        {
            GetApplicationOverviewDashboardContent(context)
        };

        if(IsLicensed)
        {
            roots.Add(GetConnectionsDashboardContent(context));
            roots.Add(GetAsynchronousOperationDashboardContent(context));
            roots.Add(GetLoggingDashboardContent(context));
        }

        return roots;
    }

    /// <summary>
    /// Falls back to an empty configuration and default settings, so the dashboard renders an empty
    /// list instead of failing when nothing is configured yet.
    /// </summary>
    private IDashboardContent GetConnectionsDashboardContent(IConfigurationRequestContext context)
    {
        var config = Configuration ?? new AppConfiguration();

        var provider = new ConnectionDetailsContentProvider(context?.Vault, config);
        var items = provider.GetAllConnections() ?? new List<ConnectionDetails>();

        var appSettings = config.ApplicationSettings ?? new ApplicationSettings();

        var renderer = new ConnectionDetailsContentRenderer();
        return renderer.Render(items, appSettings.UseGraphApiBetaVersion);
    }

    #endregion Status Dashboard

    #region Event handlers
    
    /// <summary>
    /// After a check-in, asks the item sync service, for each Active connection, whether the object
    /// should be synced or removed, and queues that decision as a task instead of calling Graph
    /// inside the event. It skips multi-file documents, and skips every event when handlers are
    /// disabled or the application is unlicensed.
    /// </summary>
    [EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize)]
    public void AfterCheckInChangesFinalize(EventHandlerEnvironment env)
    {
        if (Configuration == null || env?.Vault == null || !Configuration.EventHandlersEnabled || !IsLicensed ||
            !env.ObjVerEx.Info.SingleFile) return;

        foreach (var connSettings in Configuration.GetConnectionSettings() ?? Array.Empty<ConnectionSettings>())
        {
            if (connSettings?.Id == null) continue;

            var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                     ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
            
            // Only Active connections react to events; connections in any other state ignore them.
            if (sharedStateService.GetConnectionState(connSettings.Id, env.Vault) == ConnectionState.Active)
            {
                using (PushLoggingScopes(connSettings.Id, env.Vault))
                {
                    var externalItemSyncService = container?.Resolve<IExternalItemSyncService>()
                                                  ?? throw new FatalException($"Unable to resolve {typeof(IExternalItemSyncService)}");
                    
                    var graphAction = externalItemSyncService.GetActionOnUpdate(connSettings.Id, env.ObjVerEx);

                    QueueGraphAction(graphAction, env, connSettings.Id);
                }
            }
        }
    }
    
    /// <summary>
    /// Same flow as after check-in, except the service decides the GraphAction for a deleted
    /// object.
    /// </summary>
    [EventHandler(MFEventHandlerType.MFEventHandlerAfterDeleteObject)]
    public void AfterDeleteObject(EventHandlerEnvironment env)
    {
        if (Configuration == null || env?.Vault == null || !Configuration.EventHandlersEnabled || !IsLicensed ||
            !env.ObjVerEx.Info.SingleFile) return;

        foreach (var connSettings in Configuration.GetConnectionSettings() ?? Array.Empty<ConnectionSettings>())
        {
            if (connSettings?.Id == null) continue;

            var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                     ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
            
            if (sharedStateService.GetConnectionState(connSettings.Id, env.Vault) == ConnectionState.Active)
            {
                using (PushLoggingScopes(connSettings.Id, env.Vault))
                {
                    var externalItemSyncService = container?.Resolve<IExternalItemSyncService>()
                                                  ?? throw new FatalException($"Unable to resolve {typeof(IExternalItemSyncService)}");
                    
                    var graphAction = externalItemSyncService.GetActionOnDelete(connSettings.Id, env.ObjVerEx);
                    
                    QueueGraphAction(graphAction, env, connSettings.Id);
                }
            }
        }
    }
    
    /// <summary>
    /// Unlike the check-in and delete handlers, this one does not skip multi-file documents.
    /// </summary>
    [EventHandler(MFEventHandlerType.MFEventHandlerAfterDestroyObject)]
    public void AfterDestroyObject(EventHandlerEnvironment env)
    {
        if (Configuration == null || env?.Vault == null || !Configuration.EventHandlersEnabled || !IsLicensed) return;

        foreach (var connSettings in Configuration.GetConnectionSettings() ??
                                     Array.Empty<ConnectionSettings>())
        {
            if (connSettings?.Id == null) continue;

            var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                     ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
            
            if (sharedStateService.GetConnectionState(connSettings.Id, env.Vault) == ConnectionState.Active)
            {
                using (PushLoggingScopes(connSettings.Id, env.Vault))
                {
                    var externalItemSyncService = container?.Resolve<IExternalItemSyncService>()
                                                  ?? throw new FatalException($"Unable to resolve {typeof(IExternalItemSyncService)}");
                    
                    var graphAction = externalItemSyncService.GetActionOnDestroy(connSettings.Id, env.ObjVerEx);

                    QueueGraphAction(graphAction, env, connSettings.Id);
                }
            }
        }
    }

    /// <summary>
    /// Turns the service's decision into a task on the events queue: Sync queues SyncItemTask,
    /// Remove queues DeleteItemTask, and any other value queues nothing. The directive carries the
    /// connection ID and the object version, which the processor parses back into an ObjVerEx.
    /// </summary>
    private void QueueGraphAction(GraphAction graphAction, EventHandlerEnvironment env, string connectionId)
    {
         // Pushes the scopes again on top of the caller's; disposing pops them and restores the
         // caller's values.
         using(PushLoggingScopes(connectionId, env?.Vault))
        {
            if (graphAction == GraphAction.Sync)
            {
                if (TaskManager == null)
                    throw new FatalException("Task Manager is null.");

                TaskManager.AddTask(env.Vault, EventsQueueId, SyncItemTaskType,
                    new ObjAsItemTaskDirective(connectionId, env.ObjVer));
            }
            else if (graphAction == GraphAction.Remove)
            {
                if (TaskManager == null)
                    throw new FatalException("Task Manager is null.");
                
                TaskManager.AddTask(env.Vault, EventsQueueId, DeleteItemTaskType,
                    new ObjAsItemTaskDirective(connectionId, env.ObjVer));
            }
        }
    }

    #endregion Event handlers

    #endregion Task processor methods
    
    #region Overrides

    /// <summary>
    /// True for Valid, Trial and GracePeriod. A null License fails the property pattern, so every
    /// licence-gated path stays off.
    /// </summary>
    public virtual bool IsLicensed => License is
    {
        LicenseStatus: MFApplicationLicenseStatus.MFApplicationLicenseStatusValid or
            MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial or
            MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod
    };

    /// <summary>
    /// Builds the licence manager in the constructor so it exists when StartOperations evaluates
    /// it. If loading either key or building the decoder throws, the error is logged and no licence
    /// manager is assigned here.
    /// </summary>
    public VaultApplication(): base(new GraphConnectorExtensionsNLogManager())
    {
        try
        {
            var decoder = new LicenseDecoder(LicenseDecoder.EncMode.Ed25519)
            {
                MainKey = LoadEmbeddedLicense("Main"),
                AltKey = LoadEmbeddedLicense("Alt")
            };
            License = new LicenseManagerBase<LicenseContentBase>(decoder);
        }
        catch (Exception e)
        {
            Logger.Error(e, $"Error decoding license: {e.Message}. {e.InnerException}");
        }
    }
    
    /// <summary>
    /// Reads the embedded resource GraphConnector.Keys.&lt;fileName&gt;.xml as text; for example,
    /// "Main" reads GraphConnector.Keys.Main.xml. A missing resource gives a null stream, so the
    /// StreamReader constructor throws ArgumentNullException before the try; the constructor
    /// catches it.
    /// </summary>
    public string LoadEmbeddedLicense(string fileName)
    {
        var thisAssembly = Assembly.GetExecutingAssembly();
        var resourceName = "GraphConnector.Keys";
        var resourceType = "xml";
        using (var stream = thisAssembly.GetManifestResourceStream($"{resourceName}.{fileName}.{resourceType}"))
        using (var reader = new StreamReader(stream))
        {
            try
            {
                return reader.ReadToEnd();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
    /// <summary>
    /// Evaluates the licence before the base start, then gives the first file target of the
    /// catch-all NLog rule a per-connection file name. The text
    /// "_${mdlc:item=InstanceId:whenEmpty=default}" is inserted before the last dot, so "app.log"
    /// sends lines logged inside a scope with an InstanceId to that connection's file and all other
    /// lines to "app_default.log". Any failure only logs a warning.
    /// </summary>
    public override void StartOperations(Vault vaultPersistent)
    {
        EvaluateLicense(vaultPersistent);
        
        base.StartOperations(vaultPersistent);
        try
        {
            var cfg = NLog.LogManager.Configuration;
            if (cfg == null) return; 

            // A rule with the pattern "*" or no pattern is taken as the one that sees every
            // logger; if there is none, all targets are considered.
            var rule = cfg.LoggingRules.FirstOrDefault(r =>
                string.Equals(r.LoggerNamePattern, "*", StringComparison.Ordinal) ||
                string.IsNullOrEmpty(r.LoggerNamePattern));

            Target[] visibleTargets = rule != null
                ? rule.Targets.ToArray()
                : cfg.AllTargets.ToArray();

            // Wrapper targets are unwrapped so a FileTarget behind them is still found; Distinct
            // drops a target reached through two paths.
            FileTarget[] fileTargets = visibleTargets
                .SelectMany(t => FlattenTargets(t))
                .Distinct()
                .OfType<FileTarget>()
                .ToArray();

            if (fileTargets.Length == 0)
                return; 
            
            var defaultFileTarget = fileTargets.First();
            
            try
            {
                var currentLayout = defaultFileTarget.FileName?.ToString() ?? string.Empty;
                // The InstanceId check keeps the patch from being applied twice: an already
                // patched layout is left unchanged on a later start.
                if (!string.IsNullOrWhiteSpace(currentLayout) &&
                    currentLayout.IndexOf("${mdlc:item=InstanceId", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Without a dot the suffix is appended, so "app" becomes
                    // "app_${mdlc:item=InstanceId:whenEmpty=default}".
                    var extDot = currentLayout.LastIndexOf('.');
                    var patched = extDot >= 0 ? currentLayout.Insert(extDot, "_${mdlc:item=InstanceId:whenEmpty=default}") : currentLayout + "_${mdlc:item=InstanceId:whenEmpty=default}";
                    defaultFileTarget.FileName = new NLog.Layouts.SimpleLayout(patched);

                    var message =
                        $"Patched default FileTarget '{defaultFileTarget.Name}' with layout '{patched}'.";
                    Logger?.Debug($"{message}");
                }
            }
            catch (Exception e)
            {
                var message = $"Failed to patch default FileTarget '{defaultFileTarget?.Name}' . ";
                Logger?.Warn(e, $"{message}");
            }

            // Applies the changed FileName to loggers that already exist.
            NLog.LogManager.ReconfigExistingLoggers();
        }
        catch (Exception e)
        {
            Logger?.Warn(e, $"Failed to apply per-instance file-name patch to NLog configuration.");
        }
    }
    
    /// <summary>
    /// Logs Valid as info and Trial as a warning; every other status, grace period included, falls
    /// to the default branch and is logged as an error. Exceptions are only logged, so startup
    /// continues.
    /// </summary>
    private void EvaluateLicense(Vault vaultPersistent)
    {
        try
        {
            License.Evaluate(vaultPersistent, false);
            switch (License.LicenseStatus)
            {
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusValid:
                    Logger?.Info($"Application license is valid.");
                    break;
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial:
                    Logger?.Warn($"Application is running in trial mode.");
                    break;
                default:
                    Logger?.Error($"Application license is in an unexpected state: {License.LicenseStatus}.");
                    break;
            }
        }
        catch (Exception e)
        {
            Logger?.Warn(e, $"Error evaluating license.");
        }
    }
    /// <summary>
    /// ApplicationConfiguration is set before the container is built. Any exception is logged and
    /// swallowed, which leaves the container null so every later resolve fails with FatalException.
    /// </summary>
    protected override void StartApplication()
    {
        try
        {
            base.StartApplication();

            EnsureLatestTLSVersion();

            ApplicationConfiguration = Configuration;
            
            var cb = new ContainerBuilder();
            cb.RegisterServices();
            container = cb.Build();
        }
        catch (Exception e)
        {
            string message = $"Exception during application startup; application will not operate properly until this is resolved.";
            Logger?.Error(e, $"{message}");
        }
    }
    /// <summary>
    /// Tries successively smaller protocol sets: each NotSupportedException drops the newest
    /// version. The last fallback, TLS 1.0 alone, is not caught.
    /// </summary>
    protected virtual void EnsureLatestTLSVersion()
    {
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 |
                                                   SecurityProtocolType.Tls12 |
                                                   SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls;
        }
        catch (NotSupportedException)
        {
            Logger?.Warn($"TLS 1.3 not available.");
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 |
                                                       SecurityProtocolType.Tls11 |
                                                       SecurityProtocolType.Tls;
            }
            catch (NotSupportedException)
            {
                Logger?.Warn($"TLS 1.2 not available.");
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 |
                                                           SecurityProtocolType.Tls;
                }
                catch (NotSupportedException)
                {
                    Logger?.Warn($"TLS 1.1 not available.");
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                }
            }
        }
    }

    #region Task Queue handlers

    #region OnDemand queue processor

    /// <summary>
    /// Creates the connection in two stages, the Graph connection then user-group sync, and on
    /// success queues schema registration as a separate task. A TransientException gives the job a
    /// TransientError result; any other exception fails it.
    /// </summary>
    [TaskProcessor(OnDemandQueueId, OnDemandCreateTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("Connection Creation", Order = 0)]
    public void OnDemandCreateTask(ITaskProcessingJob<ConnectionTaskDirective> job)
    {
        // An unlicensed run or an empty directive returns without error, so the job ends with no
        // work done.
        if (!IsLicensed || job?.Directive == null) return;
        if (Configuration == null) throw new FatalException("Configuration is null.");

        var connectionIndex = job.Directive.ConnectionIndex;
        // The slot index is resolved against the configuration current at run time, so a slot
        // emptied since the click fails the job.
        var connectionId = Configuration.GetConnectionSettings(connectionIndex)?.Id;
        if (connectionId == null)
        {
            ReportFailure(job, $"Connection at index {connectionIndex} does not exist.");
            return;
        }
        using var scope = PushLoggingScopes(connectionId, job.Vault);
        using (Logger?.BeginLoggingContext($"{connectionId}"))
        {
            // Progress goes to 50 here, to 75 before group sync, and to 100 through ReportSuccess.
            job?.Update(50, "Creating connection");
            if (!TryCreateConnection(connectionId))
            {
                ReportFailure(job, "Error creating connection.");
                return;
            }

            // Group sync runs only after the Graph connection exists; if it fails, ReportFailure
            // throws and schema registration is never queued.
            var groupSyncService = container?.Resolve<IGroupSyncService>()
                                   ?? throw new FatalException($"Unable to resolve {typeof(IGroupSyncService)}");
            job?.Update(75, "Syncing user groups");
            if (!groupSyncService.SyncUserGroups(connectionId, job.Vault))
            {
                ReportFailure(job, "Error syncing user groups.");
                return;
            }

            // Success is reported before the follow-up is queued, so a missing TaskManager still
            // leaves a succeeded creation job; schema registration must then be started from the
            // dashboard.
            ReportSuccess(job, "Connection creation completed successfully.");

            if (TaskManager == null)
            {
                Logger?.Warn($"Task Manager is null. Unable to schedule task for schema registration.");
                return;
            }

            TaskManager.AddTask(job.Vault, OnDemandQueueId, OnDemandRegisterSchemaTaskType, new ConnectionTaskDirective(connectionIndex));
        }
    }

    /// <summary>
    /// Wraps TryRegisterSchema; a false result from any cause fails the job. A later run resumes an
    /// in-progress registration rather than sending the schema again.
    /// </summary>
    [TaskProcessor(OnDemandQueueId, OnDemandRegisterSchemaTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("Schema registration", Order = 1)]
    public void OnDemandRegisterSchemaTask(ITaskProcessingJob<ConnectionTaskDirective> job)
    {
        if (!IsLicensed || job?.Directive == null) return;
        if(Configuration == null) throw new FatalException("Configuration is null.");

        var connectionIndex = job.Directive.ConnectionIndex;
        var connectionId = Configuration.GetConnectionSettings(connectionIndex)?.Id;
        if (connectionId == null)
        {
            ReportFailure(job, $"Connection at index {connectionIndex} does not exist.");
            return;
        }
        using var scope = PushLoggingScopes(connectionId, job.Vault);
        using(Logger?.BeginLoggingContext($"{connectionId}"))
        {
            job?.Update(25, "Registering schema");
            if (!TryRegisterSchema(connectionId, job.Vault))
            {
                ReportFailure(job, "Error registering schema.");
                return;
            }

            ReportSuccess(job, "Schema registration completed successfully.");
        }
    }

    [TaskProcessor(OnDemandQueueId, OnDemandDestroyTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("Connection & Data Delete", Order = 2)]
    public void OnDemandDestroyAllTask(ITaskProcessingJob<ConnectionTaskDirective> job)
    {
        if (!IsLicensed || job?.Directive == null) return; 
        if (Configuration == null) throw new FatalException("Configuration is null.");
        var connectionId = Configuration.GetConnectionSettings(job.Directive.ConnectionIndex)?.Id;
        if (connectionId == null)
        {
            ReportFailure(job, $"Connection at index {job.Directive.ConnectionIndex} does not exist.");
            return;
        }

        var connSharedStateService = container?.Resolve<IConnectionSharedStateService>()
                           ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
        
        var connectionState = connSharedStateService.GetConnectionState(connectionId, job.Vault);
        
        // Checked before any Graph call; a disallowed state fails the job with the state named in
        // its message.
        if (!connectionState.AllowsConnectionDeletion())
        {
            ReportFailure(job, $"Connection is in state {connectionState} and cannot be deleted now.");
            return;
        }

        using var scope = PushLoggingScopes(connectionId, job.Vault);
        using(Logger?.BeginLoggingContext($"{connectionId}"))
        {
            if (!TryDeleteConnection(connectionId))
            {
                ReportFailure(job, "Error destroying connection and data.");
                return;
            }

            ReportSuccess(job, "Destroy completed successfully.");
        }
    }
    
    /// <summary>
    /// Syncs ACLs for every Active connection, not only the directive's slot. Each connection gets
    /// a full sync with onlyUpdateMatchingObjects true, and one failing connection does not stop
    /// the rest. Progress advances by 100 / MaxNoConnections per slot; with 4 slots, the connection
    /// at index 2 reports 50 and then 75.
    /// </summary>
    [TaskProcessor(OnDemandQueueId, AclSyncTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("On-demand ACL Sync", Order = 5)]
    public void OnDemandAclSyncTask(ITaskProcessingJob<TaskDirective> job)
    {
        if (!IsLicensed || job?.Vault == null) return;
        if (Configuration == null) throw new FatalException("Configuration is null.");
        
        var index = 0;
        var allOk = true;
        foreach(var connectionSettings in Configuration.GetConnectionSettings() ?? [])
        {
            // The index counts slots, so null and inactive entries still move the progress
            // forward.
            if (connectionSettings?.Id == null)
            {
                index++;
                continue;
            }
            
            if (job?.Vault == null) return;
            var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                     ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
            if (sharedStateService.GetConnectionState(connectionSettings.Id, job.Vault) != ConnectionState.Active)
            {
                index++;
                continue;
            }
            
            // Integer division: with 3 slots the step is 33, so the last update reaches 99 and
            // ReportSuccess then sets 100.
            var step = 100 / AppConfiguration.MaxNoConnections;

            using var scope = PushLoggingScopes(connectionSettings.Id, job.Vault);
            using(Logger?.BeginLoggingContext($"{connectionSettings.Id}"))
            {
                job.Update(index * step, $"Syncing ACL data for connection {connectionSettings.Id}");

                // &= keeps the result false once any connection fails, while the remaining
                // connections still run.
                allOk &= ScheduledFullSyncAllForConnection(job.Vault, connectionSettings.Id, true);

                job?.Update((index + 1) * step, $"Synced ACL data for connection {connectionSettings.Id}");
                index++;
            }
        }

        if (allOk)
        {
            ReportSuccess(job, "ACL sync completed successfully for all connections.");
            return;
        }

        ReportFailure(job, "There was at least one error in data ACL sync for some connections.");
    }
    
    /// <summary>
    /// Fully resyncs one connection. GetJobConnection and the state check require it to be Active,
    /// and TryGetConnection requires it to be Ready in Graph. syncTime is taken before any work and
    /// stored as the full-sync time even when the sync reports errors.
    /// </summary>
    [TaskProcessor(OnDemandQueueId, OnDemandSyncDataTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("On-demand Data Sync", Order = 6)]
    public void OnDemandSyncDataTask(ITaskProcessingJob<ConnectionTaskDirective> job)
    {
        if (!IsLicensed || job?.Directive == null) return;

        var connectionId = GetJobConnection(job);
        if (connectionId == null)
            return;

        var syncTime = DateTime.UtcNow.AddSeconds(-ClockSkewSeconds);
        
        job?.Update(0, "Retrieving connection");
        // With false, a Draft connection is not accepted either; it lands in the branch that
        // records a retrieval error.
        if (!TryGetConnection(connectionId, job.Vault, false))
        {
            ReportFailure(job, "Error retrieving connection " + connectionId + ".");
            return;
        }


        var connSharedStateService = container?.Resolve<IConnectionSharedStateService>()
                          ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");

        if (connSharedStateService.GetConnectionState(connectionId, job.Vault) != ConnectionState.Active)
        {
            // Skipped rather than Failed, so an inactive connection does not show as an error.
            ReportFailure(job, "Skipping data sync for connection " + connectionId + ". Connection is not in active state.",
                TaskProcessingJobResult.Skipped);
            return;
        }
        
        GetLastSyncTimestamp(connectionId, out var since);

        job?.Update(25, "Syncing objects");

        var instanceId = connectionId ?? "";
        using var scope = PushLoggingScopes(connectionId, job.Vault);
        using (Logger?.BeginLoggingContext($"{instanceId}"))
        {
            // modifiedSince is null, so all items are synced; onlyUpdateMatchingObjects is true
            // only when no earlier sync is recorded.
            var syncOk = TrySyncItems(connectionId, job?.Vault, null, since == null);
            // Recorded whatever syncOk is, and against PermanentVault rather than the job's vault.
            connSharedStateService.SetStateAfterFullSync(connectionId, PermanentVault, syncTime);

            if (syncOk)
            {
                ReportSuccess(job, "Sync completed successfully.");
            }
            else
            {
                ReportFailure(job, "At least one error occurred when syncing objects.");
            }
        }
    }

    /// <summary>
    /// Requires the connection to be Ready, with a registered schema, through
    /// TryGetConnection(true); a Draft connection fails here without a state change. Items are
    /// deleted, but the connection is kept.
    /// </summary>
    [TaskProcessor(OnDemandQueueId, OnDemandPurgeDataTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("On-demand Data Purge", Order = 7)]
    public void OnDemandPurgeDataTask(ITaskProcessingJob<ConnectionTaskDirective> job)
    {
        if (!IsLicensed || job?.Directive == null) return; 
        
        var connectionId = GetJobConnection(job);
        if (connectionId == null)
            return;

        job?.Update(0, "Retrieving connection");
        if (!TryGetConnection(connectionId, job.Vault, true))
        {
            ReportFailure(job, "Error retrieving connection " + connectionId + ".");
            return;
        }

        job?.Update(25, "Purging data");
        using var scope = PushLoggingScopes(connectionId, job.Vault);
        using (Logger?.BeginLoggingContext($"{connectionId}"))
        {
            if (TryDeleteItems(connectionId, job?.Vault))
            {
                ReportSuccess(job, "Purge completed successfully.");
            }
            else
            {
                ReportFailure(job, "At least one object failed to purge from connection.");
            }
        }
    }
    #endregion OnDemand queue processor

    #region Events queue processor

    /// <summary>
    /// Upserts a single item for the object version in the directive; a false result fails the job.
    /// </summary>
    [TaskProcessor(EventsQueueId, SyncItemTaskType, TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("Item Sync Events", Order = 10)]
    public void SyncItemTask(ITaskProcessingJob<ObjAsItemTaskDirective> job)
    {
        if (!IsLicensed || job?.Directive == null) return;

        // The directive holds the version as a string; ParseObjVerString turns it back into an
        // ObjVer for the job's vault.
        var objVerEx = new ObjVerEx(job.Vault, MFUtils.ParseObjVerString(job.Directive.ObjVerEx));

        var itemService = container?.Resolve<IExternalItemSyncService>()
                          ?? throw new FatalException($"Unable to resolve {typeof(IExternalItemSyncService)}");

        using var scope = PushLoggingScopes(job.Directive.ConnectionId, job.Vault);
        using (Logger?.BeginLoggingContext($"{job.Directive.ConnectionId}"))
        {
            if (!itemService.UpsertItem(job.Directive.ConnectionId, objVerEx))
            {
                ReportFailure(job, "Error updating object " + job.Directive.ObjVerEx +
                                   " in connection " + job.Directive.ConnectionId + ".");
                return;
            }

            ReportSuccess(job, "Updated object " + job.Directive.ObjVerEx +
                               " in connection " + job.Directive.ConnectionId + ".");
        }
    }
    
    /// <summary>
    /// Removes from Graph one item that the event handlers marked for removal; a false result fails
    /// the job.
    /// </summary>
    [TaskProcessor(EventsQueueId, DeleteItemTaskType, TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("Item Deletion Events", Order = 11)]
    public void DeleteItemTask(ITaskProcessingJob<ObjAsItemTaskDirective> job)
    {
        if (!IsLicensed || job?.Directive == null) return; 

        var objVerEx = new ObjVerEx(job.Vault, MFUtils.ParseObjVerString(job.Directive.ObjVerEx));

        var itemService = container?.Resolve<IExternalItemSyncService>()
                          ?? throw new FatalException($"Unable to resolve {typeof(IExternalItemSyncService)}");

        using var scope = PushLoggingScopes(job.Directive.ConnectionId, job.Vault);
        using (Logger?.BeginLoggingContext($"{job.Directive.ConnectionId}"))
        {
            if (!itemService.DeleteItem(job.Directive.ConnectionId, objVerEx?.ObjVer, null))
            {
                ReportFailure(job, "Error deleting object " + job.Directive.ObjVerEx 
                                                            + " from Graph.");
                return;
            }

            ReportSuccess(job, "Deleted object " + job.Directive.ObjVerEx + " from Graph.");
        }
    }

    /// <summary>
    /// Queued by OnConnectionDetailsChanged when the search conditions change. It first deletes
    /// items using the old settings carried in the directive, then, if the connection is Active,
    /// resyncs all items and records a full-sync time. It has no licence check and no
    /// TaskExceptionBehavior attributes.
    /// </summary>
    [TaskProcessor(EventsQueueId, DeleteNonMatchingItemsTaskType, TransactionMode = TransactionMode.Light)]
    [ShowOnDashboard("Additional Search Filter Items Deletion Events", Order = 12)]
    public void DeleteNonMatchingItemsTask(ITaskProcessingJob<ConnectionSettingsTaskDirective> job)
    {
        if (job?.Directive == null) return; 
        if(Configuration == null) throw new InvalidOperationException("Configuration is null.");
        
        var syncTime = DateTime.UtcNow.AddSeconds(-ClockSkewSeconds);
        
        var itemService = container?.Resolve<IExternalItemSyncService>()
                          ?? throw new FatalException($"Unable to resolve {typeof(IExternalItemSyncService)}");
        
        
        // The old settings' ID matches the current one, because ID changes are rejected for
        // connections whose state forbids detail changes.
        var connectionId = job.Directive.OldConnectionSettings.Id;
        using var scope = PushLoggingScopes(connectionId, job.Vault);
        using (Logger?.BeginLoggingContext($"{connectionId}"))
        {
            // Deletion runs before the state check, so it still happens when the sync below is
            // skipped.
            itemService.DeleteNonMatchingAdditionalSearchItems(connectionId, PermanentVault, job.Directive.OldConnectionSettings, 1000);
            
            job.Update(25, "Purged stale data. Syncing new data.");
            
            var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                     ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
               
            if (sharedStateService.GetConnectionState(connectionId, job.Vault) != ConnectionState.Active)
            {
                ReportFailure(job, "Skipping data sync for connection. Connection is not in active state.");
                return;
            }
            
            // Called without modifiedSince, so every item matching the new conditions is pushed
            // again.
            var bulkIngestionOk = TrySyncItems(connectionId, job?.Vault);
            
            sharedStateService.SetStateAfterFullSync(connectionId, PermanentVault, syncTime);

            if (!bulkIngestionOk)
            {
                ReportFailure(job, "Error deleting and syncing data based on newly configured search conditions.");
                return;
            }
            
            ReportSuccess(job, "Deleted and synced data based on newly configured search conditions");
        }
    }

    #endregion Events queue processor

    #region Scheduled queue processor

    /// <summary>
    /// Delegates the per-connection loop to TrySyncAclForAllConnections after checking the licence
    /// and configuration, which that helper itself does not check.
    /// </summary>
    [TaskProcessor(ScheduledQueueId, AclSyncTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    [ShowOnDashboard("Scheduled ACL Sync", Order = 20)]
    public void ScheduledAclSyncTask(ITaskProcessingJob<TaskDirective> job)
    {
        if (!IsLicensed || job?.Directive == null) return;
        if (Configuration == null) throw new FatalException("Configuration is null.");

        using var scope = PushLoggingScopes(null, job.Vault);
        using (Logger?.BeginLoggingContext($"ScheduledAclSync"))
        {
            if (TrySyncAclForAllConnections(job))
            {
                ReportSuccess(job, "ACL sync completed successfully for all connections.");
                return;
            }

            ReportFailure(job, "There was at least one error in data ACL sync for one or more connections.");
        }
    }
    
    /// <summary>
    /// Runs a full sync for each Active connection and fails the job if any of them failed. Null
    /// entries are skipped without advancing the index, unlike the ACL loops, so progress positions
    /// count only non-null entries.
    /// </summary>
    [TaskProcessor(ScheduledQueueId, FullSyncAllTaskType, TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    public void ScheduledFullSyncAllTask(ITaskProcessingJob<TaskDirective> job)
    {
        if (!IsLicensed || job?.Vault == null) return;
        if (Configuration == null) throw new FatalException("Configuration is null.");

        var index = 0;
        var allOk = true;

        using var scope = PushLoggingScopes(null, job.Vault);
        using (Logger?.BeginLoggingContext($"ScheduledFullSyncAll"))
        {
            foreach (var connectionSettings in Configuration.GetConnectionSettings() ?? [])
            {
                if (connectionSettings?.Id == null) continue;
                var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                         ?? throw new FatalException("Unable to resolve" +
                                                                     $" {typeof(IConnectionSharedStateService)}");
                
                if (sharedStateService.GetConnectionState(connectionSettings.Id, job.Vault ) != ConnectionState.Active)
                {
                    index++;
                    continue;
                }
                
                var step = 100 / AppConfiguration.MaxNoConnections;

                job.Update(index * step, $"Syncing data for connection {connectionSettings.Id}");

                allOk &= ScheduledFullSyncAllForConnection(job.Vault, connectionSettings.Id, false);

                job.Update((index + 1) * step, $"Synced data for connection {connectionSettings.Id}");
                index++;
            }

            if (allOk)
            {
                ReportSuccess(job, "Full data sync completed successfully for all connections.");
                return;
            }

            ReportFailure(job, "There was at least one error in data full sync for one or more connections.");
        }
    }
    
    [TaskProcessor(ScheduledQueueId, QuickSyncAllTaskType,
        TransactionMode = TransactionMode.Light)]
    [TaskExceptionBehavior(TaskProcessingJobResult.TransientError,
        typeof(TransientException))]
    [TaskExceptionBehavior(TaskProcessingJobResult.Failed,
        typeof(Exception))]
    public void ScheduledQuickSyncAllTask(ITaskProcessingJob<TaskDirective> job)
    {
        // An unlicensed run throws a Skipped result instead of returning quietly as the other
        // processors do.
        if (!IsLicensed) throw new AppTaskException(TaskProcessingJobResult.Skipped);
        if (Configuration == null) throw new FatalException("Configuration is null.");

        var index = 0;
        var allOk = true;

        using var scope = PushLoggingScopes(null, job.Vault);
        using (Logger?.BeginLoggingContext($"ScheduledQuickSyncAll"))
        {
            foreach (var connectionSettings in Configuration.GetConnectionSettings() ?? [])
            {
                if (connectionSettings?.Id == null) continue;
                
                // A null vault ends the job quietly here, before any state lookup.
                if (job?.Vault == null) return;

                var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                         ?? throw new FatalException("Unable to resolve " +
                                                                     $"{typeof(IConnectionSharedStateService)}");
                
                if (sharedStateService.GetConnectionState(connectionSettings.Id, job.Vault) != ConnectionState.Active)
                {
                    index++;
                    continue;
                }
                
                var step = 100 / AppConfiguration.MaxNoConnections;

                job.Update(index * step, $"Syncing data for connection {connectionSettings.Id}");

                // Each connection's quick sync starts from its own last recorded sync time.
                allOk &= ScheduledQuickSyncAllForConnection(job.Vault, connectionSettings.Id);

                job.Update((index + 1) * step, $"Synced data for connection {connectionSettings.Id}");
                index++;
            }

            if (allOk)
            {
                ReportSuccess(job, "Quick data sync completed without errors for all connections.");
                return;
            }

            ReportFailure(job, "There was at least one error in data quick sync for one or more connections.");
        }
    }
    
    /// <summary>
    /// The task type string is the method name, and the task is hidden from the dashboard. There is
    /// no licence check, and per-connection failures are logged by TryRefreshIngestedItemsCount
    /// without failing the job.
    /// </summary>
    [HideOnDashboard]
    [TaskProcessor(ScheduledQueueId, nameof(RefreshIngestedItemsCount), TransactionMode = TransactionMode.Light)]
    public void RefreshIngestedItemsCount(ITaskProcessingJob<TaskDirective> job)
    {
        if (Configuration == null) throw new FatalException("Configuration is null.");
        if (job?.Vault == null) return;

        using var scope = PushLoggingScopes(null, job.Vault);
        using (Logger?.BeginLoggingContext($"RefreshIngestedItemsCount"))
        {
            foreach (var connectionSettings in Configuration.GetConnectionSettings() ?? [])
            {
                if (connectionSettings?.Id == null) continue;

                var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                         ?? throw new FatalException("Unable to resolve " +
                                                                     $"{typeof(IConnectionSharedStateService)}");
                
                if (sharedStateService.GetConnectionState(connectionSettings.Id, job.Vault) != ConnectionState.Active)
                    continue;
                
                TryRefreshIngestedItemsCount(job.Vault, connectionSettings.Id);
            }
        }
    }

    #endregion Scheduled queue processor

    #endregion Task Queue handlers

    #region On-demand task

    /// <summary>
    /// Resolves the directive's slot to a connection ID and requires that connection to be Active.
    /// ReportFailure throws AppTaskException, so a missing slot or an inactive connection ends the
    /// job here; a null return comes only from a null directive.
    /// </summary>
    private string GetJobConnection(ITaskProcessingJob<ConnectionTaskDirective> job)
    {
        if (Configuration == null) throw new FatalException("Configuration is null.");
        if (job?.Directive == null) return null;

        var connectionId = Configuration.GetConnectionSettings(job.Directive.ConnectionIndex)?.Id;

        if (connectionId == null)
        {
            ReportFailure(job, $"Connection at index {job.Directive.ConnectionIndex} does not exist.");
            return null;
        }
        
        var connSharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                     ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
        
        var connectionState = connSharedStateService.GetConnectionState(connectionId, job.Vault);
        
        if (connectionState != ConnectionState.Active)
        {
            ReportFailure(job, $"Connection {connectionId} is not in Active state.");
        }

        return connectionId;
    }

    #endregion On-demand task
    
    #region Scheduled tasks

    /// <summary>
    /// Shared by full syncs and ACL syncs. It returns false without recording anything if the
    /// connection is not Ready in Graph; otherwise it syncs all items and stores syncTime as the
    /// last full sync whatever the result.
    /// </summary>
    private bool ScheduledFullSyncAllForConnection(Vault vault, string connectionId, bool onlyUpdateMatchingObjects)
    {
        var syncTime = DateTime.UtcNow.AddSeconds(-ClockSkewSeconds);
        
        if (!TryGetConnection(connectionId, vault, true))
            return false;

        var ok = TrySyncItems(connectionId, vault, null, onlyUpdateMatchingObjects);
        
        var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                 ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
               
        sharedStateService.SetStateAfterFullSync(connectionId, PermanentVault, syncTime);

        return ok;
    }
    /// <summary>
    /// Runs a quick sync from the latest recorded sync time. With none recorded, since is null and
    /// TrySyncItems syncs all items, but the run is still stored as a quick sync.
    /// </summary>
    private bool ScheduledQuickSyncAllForConnection(Vault vault, string connectionId)
    {
        var syncTime = DateTime.UtcNow.AddSeconds(-ClockSkewSeconds);
        
        if (!TryGetConnection(connectionId, vault, true))
            return false;

        GetLastSyncTimestamp(connectionId, out var since);
        var ok = TrySyncItems(connectionId, vault, since);

        var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                 ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
               
        sharedStateService.SetStateAfterQuickSync(connectionId, PermanentVault, syncTime);

        return ok;
    }
    /// <summary>
    /// Copies the Graph connection's ingested-item count into the shared state when the connection
    /// is Ready. Any error is logged and swallowed so the caller's loop continues.
    /// </summary>
    private void TryRefreshIngestedItemsCount(Vault vault, string connectionId)
    {
        try
        {
            Logger?.Trace($"Trying to refresh ingested items count for connection {connectionId}");
            var graphService = container?.Resolve<IGraphService>()
                               ?? throw new FatalException($"Unable to resolve {typeof(IGraphService)}");
            var connection = graphService.GetConnectionAsync(connectionId)?.GetAwaiter().GetResult();

            if (connection?.State == ExternalConnectionState.Ready)
            {
                var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                         ?? throw new FatalException($"Unable to resolve {typeof(IConnectionSharedStateService)}");
                sharedStateService.SetIngestedItemsCount(connection, vault);
            }
        }
        catch (Exception e)
        {
            var message = $"Error refreshing ingested items count for connection {connectionId}: " +
                          $"{e.Message}. {e.InnerException}";
            Logger?.Error(e, $"{message}");
        }
    }
    
    /// <summary>
    /// The same loop as OnDemandAclSyncTask. It reads Configuration without a null check, so
    /// callers must check it first, as ScheduledAclSyncTask does.
    /// </summary>
    private bool TrySyncAclForAllConnections(ITaskProcessingJob<TaskDirective> job)
    {
        var index = 0;
        var allOk = true;
        
        foreach(var connectionSettings in Configuration.GetConnectionSettings() ?? [])
        {
            if (connectionSettings?.Id == null)
            {
                index++;
                continue;
            }
            
            var sharedStateService = container?.Resolve<IConnectionSharedStateService>()
                                     ?? throw new FatalException("Unable to resolve " +
                                                                 $"{typeof(IConnectionSharedStateService)}");
            
            if (sharedStateService.GetConnectionState(connectionSettings.Id, job.Vault) != ConnectionState.Active)
            {
                index++;
                continue;
            }
            
            var step = 100 / AppConfiguration.MaxNoConnections;

            job.Update(index * step, $"Syncing ACL data for connection {connectionSettings.Id}");

            allOk &= ScheduledFullSyncAllForConnection(job.Vault, connectionSettings.Id, true);

            job.Update((index + 1) * step, $"Synced ACL data for connection {connectionSettings.Id}");
            index++;
        }

        return allOk;
    }

    #endregion

    #region Job status update

    /// <summary>
    /// Only sets 100% progress and the message; the job succeeds when the processor then returns
    /// normally.
    /// </summary>
    private static void ReportSuccess<T>(
        ITaskProcessingJob<T> job,
        string details) where T : TaskDirective
    {
        job?.Update(100, details);
    }
    /// <summary>
    /// Logs the message, sets 100% with it, then always throws AppTaskException with the given
    /// result. Code after a ReportFailure call never runs, and the job ends as Failed by default or
    /// Skipped where that is passed.
    /// </summary>
    private void ReportFailure<T>(
            ITaskProcessingJob<T> job,
            string details,
            TaskProcessingJobResult result = TaskProcessingJobResult.Failed) where T : TaskDirective
    {
        Logger?.Warn($"{details}");
        job?.Update(100, details);
        throw new AppTaskException(result, details);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Pushes VaultId, ConnectionId and InstanceId into NLog's ScopeContext and returns one handle
    /// that pops them in reverse order. Unlike the Try* helpers, vault.GetGUID is not guarded here,
    /// so a failing call throws to the caller. A null connection gives the InstanceId
    /// "UnknownConnection", which then names the log file through the patched layout.
    /// </summary>
    private IDisposable PushLoggingScopes(string? connectionId, Vault? vault)
    {
        var instanceId = connectionId ?? "UnknownConnection";
        var vaultId = vault?.GetGUID() ?? "UnknownVault";

        IDisposable vaultScope = ScopeContext.PushProperty("VaultId", vaultId);
        IDisposable connScope = ScopeContext.PushProperty("ConnectionId", connectionId!);
        IDisposable instScope = ScopeContext.PushProperty("InstanceId", instanceId);

        var pushedScopeMessage = $"Pushed NLog scopes: ConnectionId={connectionId}, InstanceId={instanceId}," +
                                 $" VaultId={vaultId}";
        Logger?.Info($"{pushedScopeMessage}");

        // Each Dispose sits in its own try, so a failure in one does not leave the others pushed.
        return new DisposableAction(() =>
        {
            try { instScope?.Dispose(); } catch {}
            try { connScope?.Dispose(); } catch {}
            try { vaultScope?.Dispose(); } catch {}
        });
    }

    /// <summary>
    /// Wraps a lambda as an IDisposable so that several scopes can be returned as a single using
    /// target.
    /// </summary>
    private sealed class DisposableAction : IDisposable
    {
        private readonly Action _dispose;
        public DisposableAction(Action dispose) => _dispose = dispose;
        public void Dispose() => _dispose?.Invoke();
    }

    #endregion Helpers

    #endregion Overrides

    /// <summary>
    /// Yields the innermost targets behind wrapper chains: an async wrapper around a buffering
    /// wrapper around a FileTarget yields the FileTarget. A wrapper whose WrappedTarget is null is
    /// yielded itself.
    /// </summary>
    private static IEnumerable<Target> FlattenTargets(Target t)
    {
        if (t == null) yield break;
        
        // Unwrap wrapper chains with recursion
        if (t is WrapperTargetBase wrapper && wrapper.WrappedTarget != null)
        {
            foreach (var wrappedTarget in FlattenTargets(wrapper.WrappedTarget))
                yield return wrappedTarget;
        }
        else
        {
            yield return t;
        }
    }
}
