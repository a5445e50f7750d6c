/*
 * Root prefix from which every queue name in Queues is built.
 */
namespace GraphConnector.Constants
{
    public static class Namespaces 
    {
        public const string Default = "GraphConnector.VaultApplication";
    }
}
