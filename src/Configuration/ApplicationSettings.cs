/*
 * Holds the application-wide settings that the M-Files configuration editor shows and stores.
 * These cover the Entra credentials used to reach Microsoft Graph, the Graph API version, scope
 * and endpoint, logging and batching switches, and event-queue tuning values. The DataMember
 * attributes fix each stored key and its serialization order. The JsonConf attributes give editor
 * labels, defaults and ranges, and the Security attributes limit who may view or change a value.
 */
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
namespace GraphConnector.Configuration
{
    [DataContract]
    public class ApplicationSettings
    {
        [DataMember(Order = 1, Name = nameof(TenantId))]
        [JsonConfEditor(Label = "Tenant ID", IsRequired = true, HelpText = "The tenant ID of your organization's Microsoft Entra directory.")]
        public string TenantId { get; set; }

        [DataMember(Order = 2, Name = nameof(ClientId))]
        [JsonConfEditor(Label = "Client ID", IsRequired = true, HelpText = "The client ID of your organization's Microsoft Entra application.")]
        public string ClientId { get; set; }

        /// <summary>
        /// Flagged as a password and restricted to SCAdmin users for both viewing and changing.
        /// </summary>
        [Security(IsPassword = true, ChangeBy = SecurityAttribute.UserLevel.SCAdmin, ViewBy = SecurityAttribute.UserLevel.SCAdmin)]
        [DataMember(Order = 3, Name = nameof(ClientSecret))]
        [JsonConfEditor(Label = "Client Secret", IsRequired = true, HelpText = "The client secret of your organization's Microsoft Entra application.")]
        public string ClientSecret { get; set; }

        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin, ViewBy = SecurityAttribute.UserLevel.SCAdmin)]
        [DataMember(Order = 5, Name = nameof(UseDebugHandlers))]
        [JsonConfEditor(Label = "Use additional logging?", IsRequired = false, DefaultValue = false, HelpText = "Allows the usage of request and response logging.")]
        public bool UseDebugHandlers { get; set; } = false;

        /// <summary>
        /// Unlike most members, this one is stored under a fixed camelCase key rather than nameof.
        /// Renaming the C# property keeps the key, but editing the Name string would stop values
        /// already saved under the old key from binding. Only ChangeBy is restricted, and the
        /// member is hidden in the editor.
        /// </summary>
        [DataMember(Order = 6, Name = "graphApiScope")]
        [JsonConfEditor(Label = "Graph API Scope", IsRequired = false, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin)]
        public string GraphApiScope { get; set; }

        [DataMember(Order = 7, Name = "graphApiEndpoint")]
        [JsonConfEditor(Label = "Graph API Endpoint", IsRequired = false, Hidden = true)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin)]
        public string GraphApiEndpoint { get; set; }

        /// <summary>
        /// Order 4 puts this between ClientSecret and UseDebugHandlers in serialized output even
        /// though it is declared later. The initializer matches the editor default of true.
        /// </summary>
        [DataMember(Order = 4, Name = nameof(UseGraphApiBetaVersion))]
        [JsonConfEditor(Label = "Use Beta Version of Graph API", IsRequired = false, DefaultValue = true, HelpText = "Specifies if the beta version of Graph API is used.")]
        public bool UseGraphApiBetaVersion { get; set; } = true;

        /// <summary>
        /// Hidden, restricted to SCAdmin for viewing and changing, and true by default in both the
        /// initializer and the editor.
        /// </summary>
        [DataMember(Order = 8, Name = nameof(UseGraphApiBatchMode))]
        [JsonConfEditor(Label = "Use Graph API Batch Mode", IsRequired = false, DefaultValue = true, Hidden = true, HelpText = "When enabled, groups multiple Graph API operations into batches to reduce rate limiting. When disabled, uses individual API calls. Affects all bulk operations (sync, delete, purge).")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin, ViewBy = SecurityAttribute.UserLevel.SCAdmin)]
        public bool UseGraphApiBatchMode { get; set; } = true;

        /// <summary>
        /// The editor accepts 1 to 300 seconds, and the initializer value of 30 matches the editor
        /// default. Only changing is restricted to SCAdmin.
        /// </summary>
        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin)]
        [DataMember(Order = 9, Name = nameof(EventBatchCollectionWindowSeconds))]
        [JsonConfIntegerEditor(Min = 1, Max = 300, Label = "Event Batch Collection Window (seconds)", IsRequired = false, DefaultValue = 30,
            Hidden = true, HelpText = "Time window for collecting event-driven items before processing batches. Used when bulk operations occur through events (e.g., drag & drop multiple files). Default: 30 seconds.")]
        public int EventBatchCollectionWindowSeconds { get; set; } = 30;

        /// <summary>
        /// The editor range is 10 to 500 with a default of 100. The value is hidden and limited to
        /// SCAdmin for viewing and changing.
        /// </summary>
        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin, ViewBy = SecurityAttribute.UserLevel.SCAdmin)]
        [DataMember(Order = 10, Name = nameof(EventQueueMaxConcurrency))]
        [JsonConfIntegerEditor(Min = 10, Max = 500, Label = "Event Queue Max Concurrency", IsRequired = false, DefaultValue = 100,
            Hidden = true, HelpText = "Maximum concurrent event tasks. Higher values improve bulk operation speed but consume more resources. " +
            "REQUIRES REBUILD: Changes to this value require updating the code and recompiling the application. Default: 100. Recommended: 50-150 based on server capacity.")]
        public int EventQueueMaxConcurrency { get; set; } = 100;
    }
}
