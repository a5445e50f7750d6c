using MFilesAPI;

namespace GraphConnector.Services.Sync
{
    /// <summary>
    /// Performs synchronization of M-Files groups with their members to the Microsoft Graph.
    /// </summary>
    public interface IGroupSyncService
    {
        /// <summary>
        /// Deletes all M-files user groups (Graph ExternalGroups).
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="vault">Vault reference.</param>
        /// <returns></returns>
        bool DeleteUserGroups(string connectionId, Vault vault);

        /// <summary>
        /// Synchronize M-files user groups (Graph ExternalGroups) with their members to the Microsoft Graph.
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="vault">Vault reference.</param>
        /// <returns></returns>
        bool SyncUserGroups(string connectionId, Vault vault);
    }
}
