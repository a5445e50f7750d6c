namespace GraphConnector.Models
{
    /// <summary>
    /// Object representing an Microsoft username, domain + username in Active Directory,
    /// or a user group in active directory.
    /// </summary>
    public class MFilesIdentity
    {
        /// <summary>
        /// Type tells how Id is to be read, as a user name, domain user or group.
        /// </summary>
        public MFilesIdentityType Type { get; set; }
        public string Id { get; set; }
    }
}
