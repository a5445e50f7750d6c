namespace GraphConnector.Models
{
    /// <summary>
    /// Identity type in the M-Files
    /// </summary>
    public enum MFilesIdentityType
    {
        /// <summary>
        /// M-Files user identity.
        /// </summary>
        User,

        /// <summary>
        /// M-Files group identity.
        /// </summary>
        Group
    }
}
