/*
 * Task directive naming an M-Files object version through ObjVerExTaskDirective, plus the id of
 * the connection it belongs to; the DataContract attributes let both be serialized and restored
 * through the parameterless constructor.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Extensions;
using System.Runtime.Serialization;

namespace GraphConnector.Tasks
{
    [DataContract]
    public class ObjAsItemTaskDirective : ObjVerExTaskDirective
    {
        /// <summary>
        /// Used in serialization/deserialization.
        /// </summary>
        public ObjAsItemTaskDirective()
        { }

        public ObjAsItemTaskDirective(
            string connectionId,
            ObjVerEx obj,
            string displayName = null)
            : base(obj, displayName)
        {
            // Both overloads store the id the same way; only the object form handed to the base
            // differs.
            ConnectionId = connectionId;
        }

        public ObjAsItemTaskDirective(
            string connectionId,
            MFilesAPI.ObjVer obj,
            string displayName = null)
            : base(obj, displayName)
        {
            ConnectionId = connectionId;
        }
        
        /// <summary>
        /// The id of the connection that the directive refers to.
        /// </summary>
        [DataMember]
        public string ConnectionId { get; set; }
    }
}
