using MFilesAPI;

namespace GraphConnector.Services
{
    /// <summary>
    /// Used to handle synchronization of the Schema between M-Files and the Graph.
    /// </summary>
    public interface ISchemaService
    {
        /// <summary>
        /// Requests schema registration in the Graph and returns operation's id.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        /// <returns></returns>
        string RequestSchemaRegistration(string connectionId, Vault vault);

        /// <summary>
        /// Polls Schema registration operation state and updates state of the given connection in M-Files based on its value.
        /// Blocking until schema registration is either complete or failed.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="operationId"></param>
        void WaitForSchemaRegistrationToComplete(string connectionId, string operationId);
    }
}
