namespace GraphConnector.Models
{
    /// <summary>
    /// Possible states of Connector's connections with Microsoft Graph.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Connection does not exist in the Graph.
        /// </summary>
        Draft = 0,

        /// <summary>
        /// Request to create the connection was sent and is currently being processed.
        /// </summary>
        CreatingConnection = 1,

        /// <summary>
        /// Connection was successfully created in the Graph.
        /// </summary>
        ConnectionCreated = 5,

        /// <summary>
        /// Request to register the schema was sent and is currently being processed.
        /// </summary>
        RegisteringSchema = 2,

        /// <summary>
        /// Connection is registered in Microsoft Graph.
        /// </summary>
        Active = 3,

        /// <summary>
        /// Connection was deleted from Microsoft Graph.
        /// </summary>
        Deleted = 4,

        /// <summary>
        /// Received an error from Microsoft Graph upon attempted to create the connection.
        /// </summary>
        ErrorInCreation = 10,

        /// <summary>
        /// Received an error from Microsoft Graph upon schema registration.
        /// </summary>
        ErrorInSchemaRegistration = 11,

        /// <summary>
        /// Received an error from Microsoft Graph upon deletion of the connection.
        /// </summary>
        ErrorInDeletion = 12
    }
}
