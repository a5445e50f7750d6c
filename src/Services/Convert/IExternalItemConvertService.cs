using Microsoft.Graph.Models.ExternalConnectors;
using MFiles.VAF.Common;

namespace GraphConnector.Services.Convert 
{
    /// <summary>
    /// Used to convert M-Files objects to Graph's. 
    /// </summary>
    public interface IExternalItemConvertService
    {
        /// <summary>
        /// When the flag is left at its default of false, the item's ACL follows the normal
        /// conversion and M-Files admin read permissions are not forced.
        /// </summary>
        ExternalItem ConvertObjectToExternalItem(ObjVerEx obj, string connectionId, 
            Schema schema, bool overrideMFilesAdminReadOption = false);
    }
}
