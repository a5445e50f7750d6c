/*
 * Fixed identifier, display name and description for an admin group ACL entry.
 */
namespace GraphConnector.Constants 
{
    public static class AdminAcl 
    {
        public const string Id = "0";

        public const string DisplayName = "MFilesAdminGroup";

        public const string Description = "M-Files Admin Group";
    }
}
