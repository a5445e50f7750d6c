namespace GraphConnector.Constants
{
    public static class Queues
    {
        /// <summary>
        /// Queue responsible for storing and processing on-demand operations.
        /// </summary>
        public const string OnDemand = Namespaces.Default + ".OnDemandQueue";

        /// <summary>
        /// Queue responsible for storing and processing scheduled operations.
        /// </summary>
        public const string Scheduled = Namespaces.Default + ".ScheduledQueue";

        /// <summary>
        /// Queue responsible for storing and processing operations triggered by M-Files events,
        /// such as syncing, deleting or updating items.
        /// </summary>
        public const string Events = Namespaces.Default + ".EventsQueue";
    }
}
