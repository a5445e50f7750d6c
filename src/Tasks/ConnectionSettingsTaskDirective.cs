using GraphConnector.Configuration;
using MFiles.VAF.AppTasks;
using System.Runtime.Serialization;

namespace GraphConnector.Tasks
{
    /// <summary>
    /// Queued with the settings as they were before a change, so the task can compare old and new;
    /// only members marked DataMember survive the queue.
    /// </summary>
    [DataContract]
    public class ConnectionSettingsTaskDirective : TaskDirective
    {
        /// <summary>
        /// Connection Settings that was before the changes.
        /// </summary>
        [DataMember]
        public ConnectionSettings OldConnectionSettings { get; set; }

        /// <summary>
        /// Empty. For de-serialization.
        /// </summary>
        public ConnectionSettingsTaskDirective()
        {
        }

        /// <summary>
        /// Takes the prior settings as given; null is stored as is.
        /// </summary>
        public ConnectionSettingsTaskDirective(
            ConnectionSettings oldConnectionSettings)
        {
            OldConnectionSettings = oldConnectionSettings;
        }
    }
}
