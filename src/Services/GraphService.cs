/*
 * Wraps a Microsoft Graph client for external connections: looking up users, managing external
 * groups and their members, creating and deleting connections, registering and reading schemas,
 * and writing items singly or in batches. The constructor builds a single authenticated request
 * pipeline from configuration, and every method then works through the resulting client. Several
 * methods turn specific Graph error codes into a null or false result, while other errors
 * propagate to the caller. Schema registration is asynchronous on the service side:
 * RegisterSchemaAsync returns an operation id that WaitForOperationToCompleteAsync then polls
 * until the operation completes or fails.
 */
using Azure.Identity;
using GraphConnector.Configuration;
using GraphConnector.Handlers;
using Microsoft.Graph;
using Microsoft.Graph.Models.ExternalConnectors;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Graph.Authentication;

namespace GraphConnector.Services
{
    /// <summary>
    /// Each instance creates its own HttpClient and GraphServiceClient once, in the constructor,
    /// and no method replaces them.
    /// </summary>
    public class GraphService : IGraphService
    {
        /// <summary>
        /// Every method goes through this client, including RegisterSchemaAsync, which uses it only
        /// to build and convert its request.
        /// </summary>
        private readonly GraphServiceClient graphClient;
        /// <summary>
        /// This is the same HttpClient the Graph client was built on. It is used directly only by
        /// RegisterSchemaAsync, so that method can add its own header and read the Location header
        /// of the raw response.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Used when GraphApiScope is null, empty or whitespace only, so a setting of "  " falls
        /// back to this value.
        /// </summary>
        private const string DefaultScope = "https://graph.microsoft.com/.default";
        /// <summary>
        /// Used only when no GraphApiEndpoint is configured and UseGraphApiBetaVersion is true.
        /// With no endpoint and the flag off, null is passed and the Graph client keeps its own
        /// default base address.
        /// </summary>
        private const string DefaultEndpoint = "https://graph.microsoft.com/beta";

        // Graph API error codes that are handled as expected results
        private const string ItemNotFoundErrorCode = "ItemNotFound";
        /// <summary>
        /// Only GetUserAsync treats this code as not found.
        /// </summary>
        private const string RequestResourceNotFoundErrorCode = "Request_ResourceNotFound";
        /// <summary>
        /// Only AddGroupMemberAsync treats this code as an expected result, meaning the identity is
        /// already a member.
        /// </summary>
        private const string NameAlreadyExistsErrorCode = "NameAlreadyExists";

        /// <summary>
        /// A null provider, a null configuration or null ApplicationSettings each fall back to a
        /// new default object, so the remaining steps always have a settings object to read from.
        /// </summary>
        public GraphService(IConfigurationProvider configurationProvider)
        {
            // Get current config via configurationProvider or create new one if not provided
            var currentConfig = configurationProvider?.GetCurrentConfig() ?? new AppConfiguration();

            // Same for ApplicationSettings
            var applicationSettings = currentConfig.ApplicationSettings ?? new ApplicationSettings();

            // Create authentication provider
            var credential = new ClientSecretCredential(applicationSettings.TenantId, applicationSettings.ClientId, applicationSettings.ClientSecret);
            // The chosen value is passed as the only scope requested for tokens from the
            // client-secret credential.
            var scope = !string.IsNullOrWhiteSpace(applicationSettings.GraphApiScope) ? applicationSettings.GraphApiScope : DefaultScope;
            var authenticationProvider = new AzureIdentityAuthenticationProvider(credential, null, null, true, new[] { scope });

            // Create configuration
            var endpoint = !string.IsNullOrWhiteSpace(applicationSettings.GraphApiEndpoint) ? applicationSettings.GraphApiEndpoint : applicationSettings.UseGraphApiBetaVersion ? DefaultEndpoint : null;

            // Create and add handlers
            var pipelineHandlers = GraphClientFactory.CreateDefaultHandlers();

            // Add throttling handler
            var throttlingHandler = new ThrottlingHandler(new HttpClientHandler(), 5, 1000);
            // Handlers are chained inside each other. ServiceUnavailableHandler wraps
            // ThrottlingHandler, which wraps a fresh HttpClientHandler, and each gets the same 5
            // and 1000 arguments. Only the outer handler is appended to the default pipeline, and
            // the throttling handler is passed on as the pipeline's final handler, so that the
            // factory keeps it inside the outer one.
            var serviceUnavailableHandler = new ServiceUnavailableHandler(throttlingHandler, 5, 1000);
            // Appended after the default Graph handlers, so it comes after them in the list the
            // factory chains.
            pipelineHandlers.Add(serviceUnavailableHandler);

            // Add debug handlers if needed for dev
            if (applicationSettings.UseDebugHandlers)
            {
                // These two handlers are added only when UseDebugHandlers is set, and they come
                // after the service-unavailable handler in the list.
                pipelineHandlers.Add(new DebugRequestHandler());
                pipelineHandlers.Add(new DebugResponseHandler());
            }

            // Create new HttpClient and GraphServiceClient
            httpClient = GraphClientFactory.Create(pipelineHandlers, finalHandler: throttlingHandler);
            // The endpoint chosen above becomes the base address, so every request built from
            // graphClient targets it.
            graphClient = new GraphServiceClient(httpClient, authenticationProvider, endpoint);
        }

        /// <summary>
        /// Gets a user by User Principal Name (UPN)
        /// </summary>
        public async Task<Microsoft.Graph.Models.User> GetUserAsync(string userId)
        {
            // Only null is rejected here; an empty string is passed on to Graph.
            if (userId == null)
            {
                throw new ArgumentException("userId is required");
            }

            // Both not-found codes give the caller null, so a missing user is not an exception.
            // Any other ODataError or exception propagates.
            try
            {
                return await graphClient.Users[userId].GetAsync();
            }
            catch (ODataError ex) when (ex.Error?.Code == ItemNotFoundErrorCode)
            {
                return null;
            }
            catch (ODataError ex) when (ex.Error?.Code == RequestResourceNotFoundErrorCode)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets an existing external group
        /// <para>https://learn.microsoft.com/en-us/graph/api/externalgroup-get?view=graph-rest-1.0</para>
        /// </summary>
        public async Task<ExternalGroup> GetGroupAsync(string connectionId, string groupId)
        {
            // Both ids must be non-null before any request is built.
            if (connectionId == null) { throw new ArgumentException("connectionId is required"); }
            if (groupId == null) { throw new ArgumentException("groupId is required"); }

            // Only ItemNotFound maps to null; every other failure propagates.
            try
            {
                return await graphClient.External.Connections[connectionId].Groups[groupId].GetAsync();
            }
            catch (ODataError ex) when (ex.Error?.Code == ItemNotFoundErrorCode)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a new external group
        /// <para>https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-post-groups?view=graph-rest-1.0</para>
        /// </summary>
        public async Task<ExternalGroup> CreateGroupAsync(string connectionId, ExternalGroup group)
        {
            // The service's error for an existing group propagates here, unlike
            // AddGroupMemberAsync, which maps its duplicate case to null.
            if (connectionId == null) { throw new ArgumentException("connectionId is required"); }

            // Create group
            return await graphClient.External.Connections[connectionId].Groups.PostAsync(group);
        }

        /// <summary>
        /// Deletes a external group
        /// <para>https://learn.microsoft.com/en-us/graph/api/externalgroup-delete?view=graph-rest-1.0</para>
        /// </summary>
        public async Task<bool> RemoveGroupAsync(string connectionId, string groupId)
        {
            if (connectionId == null) { throw new ArgumentException("connectionId is required"); }
            if (groupId == null) { throw new ArgumentException("groupId is required"); }

            // Returns true after a delete and false when the group is not found, so deleting the
            // same group twice gives false on the second call instead of throwing.
            try
            {
                await graphClient.External.Connections[connectionId].Groups[groupId].DeleteAsync();
                return true;
            }
            catch (ODataError ex) when (ex.Error?.Code == ItemNotFoundErrorCode)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates external group member (identity)
        /// Ref: https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalgroup-post-members?view=graph-rest-1.0
        /// </summary>
        public async Task<Identity> AddGroupMemberAsync(string connectionId, string groupId, Identity member)
        {
            if (connectionId == null) { throw new ArgumentException("connectionId is required"); }
            if (groupId == null) { throw new ArgumentException("groupId is required"); }

            // A null result means the identity was already a member; a non-null result is the
            // identity as created. Any other error propagates.
            try
            {
                return await graphClient.External.Connections[connectionId].Groups[groupId].Members.PostAsync(member);
            }
            catch (ODataError ex) when (ex.Error?.Code == NameAlreadyExistsErrorCode)
            {
                // Identity already exists, return null
                return null;
            }
        }

        /// <summary>
        /// Removes external group member (identity)
        /// Ref: https://learn.microsoft.com/en-us/graph/api/identity-delete?view=graph-rest-1.0
        /// </summary>
        public async Task RemoveGroupMemberAsync(string connectionId, string groupId, string member)
        {
            if (connectionId == null) { throw new ArgumentException("connectionId is required"); }
            if (groupId == null) { throw new ArgumentException("groupId is required"); }
            if (member == null) { throw new ArgumentException("memberId is required"); }

            // No error codes are mapped here, so a missing group or member surfaces as an
            // ODataError.
            await graphClient.External.Connections[connectionId].Groups[groupId].Members[member].DeleteAsync();
        }


        /// <summary>
        /// Gets an existing connection
        /// Ref: https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-get?view=graph-rest-1.0
        /// </summary>
        public async Task<ExternalConnection> GetConnectionAsync(string id)
        {
            // Any error, including an unknown connection id, propagates, unlike GetSchemaAsync and
            // DeleteConnectionAsync, which map ItemNotFound.
            return await graphClient.External.Connections[id].GetAsync();
        }

        /// <summary>
        /// Creates a new Microsoft 365 connection
        /// <para>Ref: https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-post-connections?view=graph-rest-1.0</para>
        /// </summary>
        public async Task<ExternalConnection> CreateConnectionAsync(string id, string name, string description)
        {
            // Only Id, Name and Description are set; the service's response is returned as the
            // created connection.
            ExternalConnection connection = new ExternalConnection()
            {
                Id = id,
                Name = name,
                Description = description
            };

            //https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-post-connections?view=graph-rest-1.0
            return await graphClient.External.Connections.PostAsync(connection);
        }


        /// <summary>
        /// Gets Microsoft 365 connections
        /// <para>Ref: https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-list?view=graph-rest-1.0</para>
        /// </summary>
        public async Task<ExternalConnectionCollectionResponse> GetConnectionsAsync()
        {
            // A single request returns only the response object as given; further pages are not
            // fetched here.
            return await graphClient.External.Connections.GetAsync();
        }

        /// <summary>
        /// Deletes a Microsoft 365 connection
        /// <para>Ref: https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-delete?view=graph-rest-1.0</para>
        /// </summary>
        public async Task<bool> DeleteConnectionAsync(string connectionId)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is required");
            }

            // Same contract as RemoveGroupAsync: true after a delete, false when the connection is
            // not found, and other errors propagate.
            try
            {
                //https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-delete?view=graph-rest-1.0
                await graphClient.External.Connections[connectionId].DeleteAsync();
                return true;
            }
            catch (ODataError ex) when (ex.Error?.Code == ItemNotFoundErrorCode)
            {
                return false;
            }
        }

        /// <summary>
        /// Registers schema to a Microsoft 365 connection
        /// <para>Ref: https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-register?view=graph-rest-1.0</para>
        /// </summary>
        public async Task<string> RegisterSchemaAsync(string connectionId, Schema schema)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is required");
            }

            if (schema == null)
            {
                throw new ArgumentException("schema is required");
            }

            // The GET builder is used only to get the schema URL and default headers. The method
            // is switched to POST further down.
            var requestInformation = graphClient.External.Connections[connectionId].Schema.ToGetRequestInformation();
            // Serializes the schema through the client's own serializers as a JSON body.
            requestInformation.SetContentFromParsable(graphClient.RequestAdapter, "application/json", schema);
            // The request adapter turns the request information into a plain HttpRequestMessage
            // that can be changed and sent directly.
            var nativeRequest = await graphClient.RequestAdapter.ConvertToNativeRequestAsync<HttpRequestMessage>(requestInformation);

            if (nativeRequest == null)
            {
                throw new InvalidOperationException("Could not create native HTTP request");
            }

            // Must follow the conversion, because the request information came from the GET
            // builder and registration is sent as POST.
            nativeRequest.Method = HttpMethod.Post;
            // Asks the service to process the registration asynchronously, which is why the result
            // is an operation to poll rather than the schema.
            nativeRequest.Headers.Add("Prefer", "respond-async");

            // Sent through the same HttpClient the Graph client uses, so it passes through the
            // same handler pipeline.
            var response = await httpClient.SendAsync(nativeRequest);

            if (response == null)
            {
                throw new System.IO.InvalidDataException("No response returned from API");
            }
            if (response.IsSuccessStatusCode)
            {
                // The operation id is the last path segment of the Location header. For a Location
                // ending in ".../connections/c1/operations/op42", Segments ends with "op42", which
                // is returned. A trailing slash would stay on the segment, as in "op42/".
                var operationId = response.Headers.Location?.Segments?.LastOrDefault();
                if (operationId == null)
                {
                    throw new InvalidOperationException("Could not get operation ID from Location header");
                }
                // Callers pass this id with the same connection id to
                // WaitForOperationToCompleteAsync.
                return operationId;
            }
            else
            {
                // The response body is read as text and put into the exception message. The status
                // code and response headers are carried on the ServiceException.
                string content = await response.Content.ReadAsStringAsync();
                throw new ServiceException($"Registering schema failed: {content}", response.Headers, (int)response.StatusCode);
            }
        }

        /// <summary>
        /// Gets the current schema from external connection
        /// Ref: https://learn.microsoft.com/en-us/graph/api/externalconnectors-externalconnection-getschema?view=graph-rest-1.0
        /// </summary>
        public async Task<Schema> GetSchemaAsync(string connectionId)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is null");
            }

            try
            {
                // A connection without a schema, or an unknown id, that reports ItemNotFound gives
                // null.
                return await graphClient.External.Connections[connectionId].Schema.GetAsync();
            }
            catch (ODataError ex)
            {
                if (ex.Error?.Code == ItemNotFoundErrorCode)
                {
                    return null;
                }
                // A bare throw rethrows every other ODataError with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Waits for the connection operation to complete
        /// <para>Ref: https://learn.microsoft.com/en-us/graph/api/externalconnections-externalconnection-list-operations?view=graph-rest-1.0&amp;tabs=http</para>
        /// </summary>
        public async Task WaitForOperationToCompleteAsync(string connectionId, string operationId)
        {
            // Polls every 5 seconds with no attempt limit or cancellation. It returns only on
            // Completed and throws only on Failed.
            while (true)
            {
                var status = await graphClient.External.Connections[connectionId].Operations[operationId].GetAsync();
                // A null operation or any status other than Completed or Failed matches neither
                // check, so the loop waits and polls again.
                if (status?.Status == ConnectionOperationStatus.Completed)
                {
                    // Operation completed succesfully
                    break;
                }
                // The error code and message are put into the exception text. Either one prints as
                // empty when the operation carries no error.
                if (status?.Status == ConnectionOperationStatus.Failed)
                {
                    // Operation failed
                    throw new ServiceException($"Operation failed: {status.Error?.Code} {status.Error?.Message}");
                }

                // Wait 5 seconds before checking status again
                await Task.Delay(5000);
            }
        }

        /// <summary>
        /// Upserts a single item in a graph connection
        /// </summary>
        public async Task UpsertItemAsync(string connectionId, ExternalItem item)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is null");
            }

            if (item == null)
            {
                throw new ArgumentException("item is null");
            }

            // A PUT to the item's own id creates the item or replaces it. Only item.Id selects the
            // target; the whole item is the body.
            await graphClient.External.Connections[connectionId].Items[item.Id].PutAsync(item);
        }

        /// <summary>
        /// Deletes a single item from a graph connection
        /// </summary>
        public async Task DeleteItemAsync(string connectionId, string itemId)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is null");
            }

            if (itemId == null)
            {
                throw new ArgumentException("itemId is null");
            }

            // No error codes are mapped, so deleting an unknown item id surfaces as an ODataError.
            await graphClient.External.Connections[connectionId].Items[itemId].DeleteAsync();
        }

        /// <summary>
        /// Posts a new activity to be performed on an item
        /// <para>Ref: https://learn.microsoft.com/en-us/graph/connecting-external-content-activity</para>
        /// </summary>
        public async Task PostItemActivityAsync(string connectionId, ExternalItem item, ExternalActivity activity)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is null");
            }

            if (item == null)
            {
                throw new ArgumentException("item is null");
            }

            if (activity == null)
            {
                throw new ArgumentException("activity is null");
            }

            // Only item.Id is read from the item. It places the activity under that item.
            await graphClient.External.Connections[connectionId].Items[item.Id].Activities.PostAsync(activity);
        }

        /// <summary>
        /// Batch upsert operations 
        /// </summary>
        public async Task<BatchResponseContentCollection> UpsertItemsBatchAsync(string connectionId, IEnumerable<ExternalItem> items)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is required");
            }
            if (items == null)
            {
                throw new ArgumentException("items is required");
            }
            // Items is enumerated here and again in the loop below, so a lazily produced sequence
            // runs twice.
            if (!items.ToList().Any())
            {
                throw new ArgumentException("Items collection cannot be empty", nameof(items));
            }

            // The collection starts a new batch each time the current one holds this many steps.
            // For 45 items, it sends batches of 20, 20 and 5.
            int maxBatchSize = 20; // Specified by the API documentation. Valid values are from 1 to 20.
            var batchRequestContent = new BatchRequestContentCollection(graphClient, maxBatchSize);


            // Go through each external item
            foreach (var graphConnectionItem in items)
            {
                // Each item becomes a PUT step identical to the request UpsertItemAsync sends for
                // a single item.
                var requestInformation = graphClient.External.Connections[connectionId].Items[graphConnectionItem.Id].ToPutRequestInformation(graphConnectionItem);
                await batchRequestContent.AddBatchRequestStepAsync(requestInformation);
            }

            // All batches are posted, and the per-request results come back in the returned
            // collection rather than as exceptions for each item.
            return await graphClient.Batch.PostAsync(batchRequestContent);
        }

        /// <summary>
        /// Batch delete operations 
        /// </summary>
        public async Task<BatchResponseContentCollection> DeleteItemsBatchAsync(string connectionId, IEnumerable<string> itemIds)
        {
            if (connectionId == null)
            {
                throw new ArgumentException("connectionId is required");
            }
            if (itemIds == null)
            {
                throw new ArgumentException("itemIds is required");
            }
            // Materialized once, so the emptiness check and the loop use the same snapshot of ids.
            var itemIdsList = itemIds.ToList();
            if (!itemIdsList.Any())
            {
                throw new ArgumentException("ItemIds collection cannot be empty", nameof(itemIds));
            }

            // Same split as in UpsertItemsBatchAsync: 45 ids become batches of 20, 20 and 5.
            int maxBatchSize = 20; // Specified by the API documentation. Valid values are from 1 to 20.
            var batchRequestContent = new BatchRequestContentCollection(graphClient, maxBatchSize);

            // Go through each external item
            foreach (var itemId in itemIdsList)
            {
                // Each id becomes a DELETE step matching the single-item DeleteItemAsync request.
                var requestInformation = graphClient.External.Connections[connectionId].Items[itemId].ToDeleteRequestInformation();
                await batchRequestContent.AddBatchRequestStepAsync(requestInformation);
            }

            return await graphClient.Batch.PostAsync(batchRequestContent);
        }
    }

}
