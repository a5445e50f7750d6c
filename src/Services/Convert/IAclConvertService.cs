using Microsoft.Graph.Models.ExternalConnectors;
using MFilesAPI;
using System.Collections.Generic;

namespace GraphConnector.Services.Convert
{
    /// <summary>
    /// Used to convert M-Files ACLs to Graph ACLs. 
    /// </summary>
    public interface IAclConvertService
    {
        /// <summary>
        /// Converts M-Files ACL to Graph's.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="hasReadPermission"><c>false</c> if user should not be able to read items, <c>true</c> if user should be able to read ites.</param>
        /// <param name="vault"></param>
        /// <returns></returns>
        Acl ConvertMFilesAclToGraphAcl(int userId, bool hasReadPermission, Vault vault);

        /// <summary>
        /// Replaces MFiles administrators read state with forced value.
        /// </summary>
        /// <param name="effectivePermissions"></param>
        /// <param name="vault"></param>
        void OverrideMfAdminPermissions(Dictionary<int, Acl> effectivePermissions, Vault vault);
    }
}
