using MFiles.VAF.AppTasks;
using System.Runtime.Serialization;

namespace GraphConnector.Tasks
{
    /// <summary>
    /// Identifies the connection by its position in the configured list, so reordering or removing
    /// entries changes what a queued directive points at.
    /// </summary>
    [DataContract]
    public class ConnectionTaskDirective : TaskDirective
    {
        /// <summary>
        /// The index of the connection in <see cref="GraphConnector.Configuration.AppConfiguration.GetConnectionSettings()"/>
        /// that the directive refers to.
        /// </summary>
        [DataMember]
        public int ConnectionIndex { get; set; }
        
        /// <summary>
        /// Empty. For de-serialization.
        /// </summary>
        public ConnectionTaskDirective()
        {
        }

        /// <summary>
        /// No range check is done here; the index is only checked against the list when the task
        /// runs, if at all.
        /// </summary>
        public ConnectionTaskDirective(
            int connectionIndex)
        {
            ConnectionIndex = connectionIndex;
        }
    }
}
