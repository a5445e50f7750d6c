/*
 * Builds Graph external activities (created, modified, commented) for an M-Files object, either
 * from its current version or from each version in its history down to a cutoff time. For each
 * version, the last-modified-by user is resolved to a Graph user through the login account's email
 * address, and a version whose modifier has no email or no Graph match yields no activities.
 * AddExternalActivities turns one version into a created or modified activity, plus a commented
 * activity when the version has a comment, all stamped with that version's last-modified time.
 */
using GraphConnector.Helpers;
using Microsoft.Graph.Models.ExternalConnectors;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;

using System;
using System.Collections.Generic;
using System.Linq;

using MFLogger = MFiles.VAF.Configuration.Logging.ILogger;

namespace GraphConnector.Services.Convert;

public class ActivityConvertService : IActivityConvertService
{
    private readonly IGraphService _graphService;

    private readonly MFLogger _logger;

    public ActivityConvertService(IGraphService graphService, MFLogger logger)
    {
        _logger = logger;

        _graphService = graphService;
    }

    /// <summary>
    /// Uses obj itself as the version to report and returns an empty list when its modifier cannot
    /// be resolved.
    /// </summary>
    public IEnumerable<ExternalActivity> ExtractActivitiesFromLatestVersion(ObjVerEx obj)
    {
        var (userLastModifiedId, userLastModifiedEmail) = GetLatestModifiedUserId(obj);
        if (string.IsNullOrEmpty(userLastModifiedId) || string.IsNullOrEmpty(userLastModifiedEmail))
        {
            return new List<ExternalActivity>();
        }

        var lastModifiedTimestamp = GetObjVerLastModified(obj);

        return AddExternalActivities(obj, lastModifiedTimestamp, userLastModifiedId, userLastModifiedEmail);
    }

    public IEnumerable<ExternalActivity> ExtractActivitiesFromHistory(ObjVerEx obj, DateTime modifiedSince)
    {
        var activities = new List<ExternalActivity>();

        // A null obj or null History gives an empty result.
        foreach (var version in obj?.History ?? Enumerable.Empty<ObjVerEx>())
        {
            var lastModifiedTimestamp = GetObjVerLastModified(version);

            // A version stamped exactly at modifiedSince is still included. The break ends the
            // walk at the first earlier version, so entries after it in History are never
            // examined.
            if (lastModifiedTimestamp < modifiedSince) break;

            var (userLastModifiedId, userLastModifiedEmail) = GetLatestModifiedUserId(version);

            // A version whose modifier is unmatched gives no activities, and the walk goes on to the
            // older versions.
            if (string.IsNullOrEmpty(userLastModifiedId)) continue;
            if (string.IsNullOrEmpty(userLastModifiedEmail)) continue;

            activities.AddRange(AddExternalActivities(version, lastModifiedTimestamp, userLastModifiedId, userLastModifiedEmail));
        }

        return activities;
    }

    /// <summary>
    /// Yields one or two activities. For example, version 1 with comment "Initial import" gives
    /// Created and Commented, and version 3 with no comment gives only Modified.
    /// </summary>
    private IEnumerable<ExternalActivity> AddExternalActivities(ObjVerEx obj, DateTime lastModifiedTimestamp, string userLastModifiedId, string userLastModifiedEmail)
    {
        List<ExternalActivity> activities = new();

        // The first version of an object is always created, all other versions are always modified.
        if (obj.Version == 1)
        {
            var message = $"Adding created activity for object version {obj}" +
                          $" with timestamp {lastModifiedTimestamp} and user {userLastModifiedEmail}";
            _logger?.Debug($"{message}");
            activities.Add(NewExternalActivity(ExternalActivityType.Created, lastModifiedTimestamp, userLastModifiedId));
        }
        else
        {
            var message = $"Adding modified activity for object {obj} " +
                          $"with timestamp {lastModifiedTimestamp} and user {userLastModifiedEmail}";
            _logger?.Debug($"{message}");
            activities.Add(NewExternalActivity(ExternalActivityType.Modified, lastModifiedTimestamp, userLastModifiedId));
        }

        if (!string.IsNullOrEmpty(obj.VersionComment))
        {
            var message = $"Adding commented activity for object {obj} " +
                          $"with timestamp {lastModifiedTimestamp} and user {userLastModifiedEmail}";
            _logger?.Debug($"{message}");
            activities.Add(
                NewExternalActivity(ExternalActivityType.Commented, lastModifiedTimestamp, userLastModifiedId));
        }

        return activities;
    }

    private static DateTime GetObjVerLastModified(ObjVerEx obj)
    {
        // Reads the built-in last-modified property of this version as a DateTime, which becomes
        // the StartDateTime of every activity for the version.
        return obj.GetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified).GetValue<DateTime>();
    }

    /// <summary>
    /// Returns the Graph user id and email as a pair, or two empty strings when any step of the
    /// lookup fails.
    /// </summary>
    private (string, string) GetLatestModifiedUserId(ObjVerEx obj)
    {
        var mfModifiedInternalUserId =
            obj.GetProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy)?.Value?.GetValueAsLookup()
                ?.Item;

        // A missing lookup value and an item ID of -1 both end resolution with the empty pair.
        if (mfModifiedInternalUserId == null ||
            mfModifiedInternalUserId == -1)
        {
            return new(string.Empty, string.Empty);
        }

        var userAccount = obj.Vault.TryGetLoginAccountOfUser(mfModifiedInternalUserId.Value);
        if (userAccount == null || string.IsNullOrEmpty(userAccount.EmailAddress))
        {
            return new(string.Empty, string.Empty);
        }

        // Here nothing is cached and _graphService is not null-checked, so every version walked
        // causes its own blocking Graph lookup.
        var graphUser = _graphService.GetUserAsync(userAccount.EmailAddress).GetAwaiter().GetResult();
        if (graphUser == null)
        {
            return new(string.Empty, string.Empty);
        }

        return new(graphUser.Id, userAccount.EmailAddress);
    }

    private static ExternalActivity NewExternalActivity(
        ExternalActivityType activityType,
        DateTime lastModified,
        string identityId)
    {
        // PerformedBy starts as an empty Identity and is replaced only for a non-empty id. The
        // callers in this class always pass a non-empty id.
        var activity = new ExternalActivity
        {
            OdataType = "#microsoft.graph.externalConnectors.externalActivity",
            Type = activityType,
            StartDateTime = lastModified,
            PerformedBy = new Identity()
        };

        if (!string.IsNullOrEmpty(identityId))
        {
            activity.PerformedBy = new Identity
            {
                Type = IdentityType.User,
                Id = identityId
            };
        }

        return activity;
    }
}
