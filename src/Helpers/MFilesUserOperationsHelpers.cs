using MFilesAPI;
using System;

namespace GraphConnector.Helpers
{
    public static class MFilesUserOperationsHelpers
    {
        /// <summary>
        /// Gets the user account, or null when it does not exist or cannot be read.
        /// </summary>
        public static UserAccount TryGetUserAccount ( this Vault vault, int id )
        {
            try
            {
                return vault?.UserOperations?.GetUserAccount ( id );
            }
            catch ( Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the login account of the user account, or null when there is none or it cannot be read.
        /// </summary>
        public static LoginAccount TryGetLoginAccountOfUser ( this Vault vault, int userId )
        {
            try
            {
                return vault?.UserOperations?.GetLoginAccountOfUser ( userId );
            }
            catch ( Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Gets all user accounts of the vault, or null when they cannot be read.
        /// </summary>
        public static UserAccounts TryGetUserAccounts ( this Vault vault )
        {
            try
            {
                return vault?.UserOperations?.GetUserAccounts ();
            }
            catch ( Exception )
            {
                return null;
            }
        }
    }
}
