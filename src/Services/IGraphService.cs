using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ExternalConnectors;
using Identity = Microsoft.Graph.Models.ExternalConnectors.Identity;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GraphConnector.Services
{
    /// <summary>
    /// Interface providing methods to manage Graph calls.
    /// </summary>
    public interface IGraphService 
    {
        /// <summary>
        /// Returns user with the given id from Microsoft Graph.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        Task<User> GetUserAsync(string userId);

        /// <summary>
        /// Returns group with id '<paramref name="groupId"/>' from Microsoft Graph.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        Task<ExternalGroup> GetGroupAsync(string connectionId, string groupId);

        /// <summary>
        /// Creates a new group (<paramref name="group"/>) in the connection '<paramref name="connectionId"/>' in Microsoft Graph.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="group"></param>
        /// <returns></returns>
        Task<ExternalGroup> CreateGroupAsync(string connectionId, ExternalGroup group);

        /// <summary>
        /// Removes a group.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        Task<bool> RemoveGroupAsync(string connectionId, string groupId);

        /// <summary>
        /// Adds <paramref name="member"/> as a new member of Graph group <paramref name="groupId"/>.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="groupId"></param>
        /// <param name="member"></param>
        Task<Identity> AddGroupMemberAsync(string connectionId, string groupId, Identity member);

        /// <summary>
        /// Removes <paramref name="member"/> from Graph group <paramref name="groupId"/>.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="groupId"></param>
        /// <param name="member"></param>
        Task RemoveGroupMemberAsync(string connectionId, string groupId, string member);

        /// <summary>
        /// Retrieves all connections in the Graph.
        /// </summary>
        /// <returns></returns>
        Task<ExternalConnectionCollectionResponse> GetConnectionsAsync();

        /// <summary>
        /// Retrieves connection from the Graph.
        /// </summary>
        /// <param name="id">Connection id.</param>
        /// <returns></returns>
        Task<ExternalConnection> GetConnectionAsync(string id);

        /// <summary>
        /// Creates new connection in the Graph.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        Task<ExternalConnection> CreateConnectionAsync(string id, string name, string description);

        /// <summary>
        /// Deletes connection in the Graph.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        Task<bool> DeleteConnectionAsync(string connectionId);

        /// <summary>
        /// Registers schema in the Graph.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="schema"></param>
        /// <returns></returns>
        Task<string> RegisterSchemaAsync(string connectionId, Schema schema);

        /// <summary>
        /// Retrieves schema for the connection.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        Task<Schema> GetSchemaAsync(string connectionId);

        /// <summary>
        /// Adds or Updates a single item in the Graph.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        Task UpsertItemAsync(string connectionId, ExternalItem item);

        /// <summary>
        /// Deletes an item from the Graph.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        Task DeleteItemAsync(string connectionId, string itemId);

        /// <summary>
        /// Adds or updates given set of items.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        Task<BatchResponseContentCollection> UpsertItemsBatchAsync(string connectionId, IEnumerable<ExternalItem> items);

        /// <summary>
        /// Deletes given set of items.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="itemIds"></param>
        /// <returns></returns>
        Task<BatchResponseContentCollection> DeleteItemsBatchAsync(string connectionId, IEnumerable<string> itemIds);

        /// <summary>
        /// Polls the schema registration operation's state after a delay until it is marked complete or the maximum time is exceeded
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="operationId"></param>
        /// <returns></returns>
        Task WaitForOperationToCompleteAsync(string connectionId, string operationId);
    }
}
