using MFilesAPI;
using System;

namespace GraphConnector.Helpers
{
    public static class MFilesPropertyDefOperationsHelpers
    {
        /// <summary>
        /// Gets the property definition, or null when it does not exist or cannot be read.
        /// </summary>
        public static PropertyDef TryGetPropertyDef ( this Vault vault, int id )
        {
            try
            {
                return vault?.PropertyDefOperations?.GetPropertyDef ( id );
            }
            catch ( Exception )
            {
                return null;
            }
        }
    }
}
