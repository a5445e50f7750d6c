/*
 * Holds the ACL synchronization settings read from the application's configuration. These are a
 * recurring schedule bound to the scheduled queue and the AclSync task type, a flag for granting
 * M-Files admins read access in Graph, and the delay between effective-permission calls, whose
 * editor bounds come from AclLimitations.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using System.Runtime.Serialization;

namespace GraphConnector.Configuration
{
    [DataContract]
    public class AclSyncSettings
    {
        [DataMember(Order = 1, Name = nameof(SyncFrequency))]
        [RecurringOperationConfigurationAttribute(Constants.Queues.Scheduled, Constants.TaskTypes.AclSync,
            Label = "Sync frequency",
            IsRequired = false,
            HelpText = "Specifies interval or schedule of how often all ACLs" +
                       " are synchronized between M-Files and Microsoft Graph.")]
        public Frequency SyncFrequency { get; set; }

        /// <summary>
        /// The serialized key differs from the property name, so changing Name would stop earlier
        /// saved values from being read into this property.
        /// </summary>
        [DataMember(Order = 10, Name = "SyncMFilesAdminsToGraphAcl")]
        [JsonConfEditor(
            DefaultValue = false,
            Label = "Grant M-Files admin users read permissions in Graph")]
        public bool GrantMFilesAdminsReadInGraphAcl { get; set; }

        /// <summary>
        /// The help text spells out 500 and 2000 by hand, so it has to be edited together with the
        /// Min and Max constants.
        /// </summary>
        [DataMember(Order = 11, Name = nameof(EffectivePermissionsMethodDelay))]
        [JsonConfIntegerEditor(
            DefaultValue = 1000,
            Min = Constants.AclLimitations.MinEffectivePermissionsMethodDelay,
            Max = Constants.AclLimitations.MaxEffectivePermissionsMethodDelay,
            Label = "Effective permissions method call delay (in ms)",
            HelpText = "Artificial delay between GetEffectivePermission method calls (in ms).\n" +
                       "Minimum value is 500ms, " +
                       "maximum value is 2000ms.")]
        public int EffectivePermissionsMethodDelay { get; set; }
    }
}
