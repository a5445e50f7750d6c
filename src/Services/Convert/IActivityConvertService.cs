using Microsoft.Graph.Models.ExternalConnectors;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Common;
using System;
using System.Collections.Generic;

namespace GraphConnector.Services.Convert
{
    /// <summary>
    /// Used to convert M-Files change histing to Graph activities.
    /// </summary>
    public interface IActivityConvertService
    {
        /// <summary>
        /// Extracts Graph activities from the latest version of a given object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        IEnumerable<ExternalActivity> ExtractActivitiesFromLatestVersion(ObjVerEx obj);

        /// <summary>
        /// Extracts Graph activities from specific object's history.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="modifiedSince"></param>
        /// <returns></returns>
        IEnumerable<ExternalActivity> ExtractActivitiesFromHistory(ObjVerEx obj, DateTime modifiedSince);
    }
}
