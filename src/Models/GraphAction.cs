namespace GraphConnector.Models
{
    /// <summary>
    /// Possible actions in the Graph.
    /// </summary>
    public enum GraphAction
    {
        /// <summary>
        /// Nothing needs to be done.
        /// </summary>
        DoNothing = 0,

        /// <summary>
        /// Item shall be updated in the connection via the Graph API.
        /// </summary>
        Sync = 1,

        /// <summary>
        /// Item shall be removed from the connection via the Graph API.
        /// </summary>
        Remove = 2
    }
}
