/*
 * Extends Vault with a user-group lookup by id that yields null instead of throwing, including
 * when the vault is null.
 */
using MFilesAPI;
using System;

namespace GraphConnector.Helpers
{
    public static class MFilesUserGroupOperationsHelpers
    {
        public static UserGroup TryGetUserGroup ( this Vault vault, int id )
        {
            try
            {
                return vault?.UserGroupOperations?.GetUserGroup ( id );
            }
            catch ( Exception )
            {
                return null;
            }
        }
    }
}
