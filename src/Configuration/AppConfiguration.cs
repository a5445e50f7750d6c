using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Configuration.Logging.NLog.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System;

namespace GraphConnector.Configuration
{
    /// <summary>
    /// Connections live in five fixed slots, not a list. MaxNoConnections, TryGetConnectionSettings
    /// and GetConnectionSettings all have to change along with any added or removed slot.
    /// </summary>
    [DataContract]
    public class AppConfiguration : IConfigurationWithLoggingConfiguration
    {
        /// <summary>
        /// The maximum number of connections.
        /// </summary>
        [IgnoreDataMember]
        public static int MaxNoConnections => 5;

        /// <summary> Configuration settings for application </summary>
        [DataMember(Order = 1, Name = "ApplicationSettings")]
        [JsonConfEditor(Label = "Connection Settings", IsRequired = true, HelpText = "Settings for connecting to Microsoft Graph.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmins, ViewBy = SecurityAttribute.UserLevel.SysAdmins)]
        public ApplicationSettings ApplicationSettings { get; set; }

        /// <summary> First connection settings </summary>
        [DataMember(Order = 2, Name = "Connection1")]
        [JsonConfEditor(Label = "Connection to Microsoft Graph (1)", IsRequired = false, HelpText = "Specifies the M-Files content that is sent to Microsoft Graph.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmins, ViewBy = SecurityAttribute.UserLevel.SysAdmins)]
        public ConnectionSettings ConnectionSettings1 { get; set; }

        /// <summary> Second connection settings </summary>
        [DataMember(Order = 3, Name = "Connection2")]
        [JsonConfEditor(Label = "Connection to Microsoft Graph (2)", IsRequired = false, HelpText = "Specifies the M-Files content that is sent to Microsoft Graph.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmins, ViewBy = SecurityAttribute.UserLevel.SysAdmins)]
        public ConnectionSettings ConnectionSettings2 { get; set; }

        /// <summary> Third connection settings </summary>
        [DataMember(Order = 4, Name = "Connection3")]
        [JsonConfEditor(Label = "Connection to Microsoft Graph (3)", IsRequired = false, HelpText = "Specifies the M-Files content that is sent to Microsoft Graph.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmins, ViewBy = SecurityAttribute.UserLevel.SysAdmins)]
        public ConnectionSettings ConnectionSettings3 { get; set; }

        /// <summary> Fourth connection settings </summary>
        [DataMember(Order = 5, Name = "Connection4")]
        [JsonConfEditor(Label = "Connection to Microsoft Graph (4)", IsRequired = false, HelpText = "Specifies the M-Files content that is sent to Microsoft Graph.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmins, ViewBy = SecurityAttribute.UserLevel.SysAdmins)]
        public ConnectionSettings ConnectionSettings4 { get; set; }

        /// <summary> Fifth connection settings </summary>
        [DataMember(Order = 6, Name = "Connection5")]
        [JsonConfEditor(Label = "Connection to Microsoft Graph (5)", IsRequired = false, HelpText = "Specifies the M-Files content that is sent to Microsoft Graph.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmins, ViewBy = SecurityAttribute.UserLevel.SysAdmins)]
        public ConnectionSettings ConnectionSettings5 { get; set; }

        /// <summary> Quick synchronization frequency between M-Files and Microsoft Graph. </summary>
        [Security(ViewBy = SecurityAttribute.UserLevel.Administrators, ChangeBy = SecurityAttribute.UserLevel.Administrators)]
        [DataMember(Order = 10, Name = "QuickSync")]
        [RecurringOperationConfiguration(Constants.Queues.Scheduled, Constants.TaskTypes.QuickSyncAll, Label = "Quick Content Synchronization", IsRequired = false, Hidden = true, HelpText = "Specifies interval or schedule of how often a quick content synchronization is done between M-Files and Microsoft Graph. The quick content synchronization synchronizes all content that has been added after the last quick content synchronization.")]
        public Frequency QuickSyncFrequency { get; set; }

        /// <summary> Full synchronization frequency between M-Files and Microsoft Graph. </summary>
        [Security(ViewBy = SecurityAttribute.UserLevel.Administrators, ChangeBy = SecurityAttribute.UserLevel.Administrators)]
        [DataMember(Order = 11, Name = "FullSync")]
        [RecurringOperationConfiguration(Constants.Queues.Scheduled, Constants.TaskTypes.FullSyncAll, Label = "Full Content Synchronization", IsRequired = false, Hidden = true, HelpText = "Specifies interval or schedule of how often all content is synchronized between M-Files and Microsoft Graph.  This should not be enabled for large vaults as it needs to check every document.")]
        public Frequency FullSyncFrequency { get; set; }

        /// <summary>
        /// Ingested items count refresh frequency.
        /// </summary>
        [DataMember(Order = 12, Name = "IngestedItemsCountRefresh")]
        [RecurringOperationConfiguration(Constants.Queues.Scheduled, Constants.TaskTypes.RefreshIngestedItemsCount, Label = "Ingested items count refresh", IsRequired = false, HelpText = "Ingested items count refresh frequency.", Hidden = true)]
        public Frequency IngestedItemsCountRefresh { get; set; } = 
            new Frequency { Interval = new TimeSpanEx(TimeSpan.FromMinutes(5), false) };

        /// <summary>
        /// ACL synchronization settings.
        /// </summary>
        [Security(ViewBy = SecurityAttribute.UserLevel.Administrators, ChangeBy = SecurityAttribute.UserLevel.Administrators)]
        [DataMember(Order = 13, Name = "AclSync")]
        [JsonConfEditor(Label = "ACL Synchronization")]
        public AclSyncSettings AclSync { get; set; } = new AclSyncSettings();

        /// <summary>
        /// This flag is hidden from the editor but still serialized, so it can only be changed by
        /// editing the stored configuration directly.
        /// </summary>
        [DataMember(Order = 998, Name = "EventHandlersEnabled")]
        [JsonConfEditor(DefaultValue = true, Hidden = true)]
        public bool EventHandlersEnabled { get; set; } = true;

        /// <summary>
        /// Logging configuration for the application.
        /// </summary>
        [DataMember(Order = 999, Name = "LoggingConfiguration")]
        [JsonConfEditor(Label = "Logging", IsRequired = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SysAdmins, ViewBy = SecurityAttribute.UserLevel.SysAdmins)]
        public NLogLoggingConfiguration LoggingConfiguration { get; set; } = new NLogLoggingConfiguration();

        /// <summary>
        /// Gets the logging configuration used by the solution.
        /// </summary>
        /// <returns>The logging configuration for the component.</returns>
        public ILoggingConfiguration GetLoggingConfiguration()=> LoggingConfiguration;

        /// <summary>
        /// Gets the connection settings for specified connection.
        /// </summary>
        /// <param name="connectionId">The connection id to find.</param>
        /// <returns>The connection settings.</returns>
        public ConnectionSettings TryGetConnectionSettings(string connectionId)
        {
            // Slots are checked in order and the first match wins. If two slots share an ID, the
            // later one is never returned. An empty slot only matches when connectionId is null.
            if (ConnectionSettings1?.Id == connectionId) return ConnectionSettings1;
            if (ConnectionSettings2?.Id == connectionId) return ConnectionSettings2;
            if (ConnectionSettings3?.Id == connectionId) return ConnectionSettings3;
            if (ConnectionSettings4?.Id == connectionId) return ConnectionSettings4;
            if (ConnectionSettings5?.Id == connectionId) return ConnectionSettings5;

            return null;
        }

        /// <summary>
        /// Gets all connection setting objects.
        /// </summary>
        /// <returns>List of connection setting objects.</returns>
        public IEnumerable<ConnectionSettings> GetConnectionSettings()
        {
            // Empty slots are yielded as null, not skipped, so the sequence always has five
            // entries and position i is slot i+1.
            yield return ConnectionSettings1;
            yield return ConnectionSettings2;
            yield return ConnectionSettings3;
            yield return ConnectionSettings4;
            yield return ConnectionSettings5;
        }

        /// <summary>
        /// Gets the connection settings for specified connection.
        /// </summary>
        /// <param name="index">The connection index to find.</param>
        /// <returns>The connection settings.</returns>
        public ConnectionSettings GetConnectionSettings(int index) => 
            this.GetConnectionSettings().ElementAtOrDefault(index);

        /// <summary>
        /// Gets the connection settings for specified connection.
        /// </summary>
        /// <param name="connectionId">The connection id to find.</param>
        /// <returns>The connection settings.</returns>
        /// <exception cref="InvalidOperationException">If connection not found.</exception>
        public ConnectionSettings GetConnectionSettings(string connectionId) => 
            TryGetConnectionSettings(connectionId) 
                ?? throw new InvalidOperationException($"Connection with ID {connectionId} is not found in the configuration.");

        /// <summary>
        /// Validates the VAF configuration for all configured connections.
        /// </summary>
        /// <param name="vault">The vault to validate against.</param>
        /// <param name="errors">The list of descriptions of all validation errors in all connections the configuration.</param>
        /// <returns>A flag indicating whether the configuration is valid.</returns>
        public bool ValidateConfiguredConnections(MFilesAPI.Vault vault, out List<string> errors)
        {
            // The loop uses &= instead of returning early, so every slot is validated and all
            // errors are collected even after the first failure.
            var ok = true;
            errors = new List<string>();

            for (var i = 0; i < MaxNoConnections; i++)
            {
                ok &= this.ValidateConfiguredConnection(i, vault, out var connErrors);
                // Errors are labelled with the editor's one-based number, so "Connection (1)" refers
                // to the editor's "Connection to Microsoft Graph (1)".
                errors.AddRange(connErrors
                    ?.Select(e => $"Error in Connection ({i + 1}): {e}")
                    ?.ToList() ?? new List<string>());
            }

            return ok;
        }

        /// <summary>
        /// Validates the VAF configuration for the connection at the given index.
        /// </summary>
        /// <param name="idx">The connection index to validate.</param>
        /// <param name="vault">The vault to validate against.</param>
        /// <param name="errors">The list of descriptions of all validation errors in the connection.</param>
        /// <returns>A flag indicating whether the configuration is valid.</returns>
        public bool ValidateConfiguredConnection(int idx, MFilesAPI.Vault vault, out List<string> errors)
        {
            errors = new List<string>();
            var connectionSettings = GetConnectionSettings(idx);

            // An empty slot counts as valid, since every connection is optional.
            if (connectionSettings == null)
                return true;

            return connectionSettings.IsValid(vault, out errors);
        }
    }
}
