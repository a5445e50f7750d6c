/*
 * Converts M-Files user permissions into Microsoft Graph external connector ACL entries by
 * resolving each M-Files user ID to a Graph user through the email address of the user's login
 * account. Both public methods go through GetGraphUserInfo, which stores every result, including
 * failed lookups, in a static dictionary shared by all instances. OverrideMfAdminPermissions first
 * fills a static admin set from the vault, then writes a Grant entry for each admin into the
 * caller's dictionary, keyed by M-Files user ID.
 */
using GraphConnector.Helpers;
using GraphConnector.Models;
using Microsoft.Graph.Models.ExternalConnectors;
using Microsoft.Kiota.Abstractions.Extensions;
using MFilesAPI;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace GraphConnector.Services.Convert;

public class AclConvertService : IAclConvertService
{
    private readonly IGraphService _graphService;

    // Cache the mapping of M-Files users to Graph users.
    private static readonly ConcurrentDictionary<int, GraphUserInfo> MFilesToGraphUserIds = new();

    // Cache the M-Files administrator roles.
    private static readonly ConcurrentBag<int> MfAdminCache = new();

    public AclConvertService(IGraphService graphService)
    {
        _graphService = graphService;
    }

    /// <summary>
    /// Returns a user ACL that grants access when hasReadPermission is true and denies it
    /// otherwise. It returns null when the user has no Graph match, so callers must handle null.
    /// For example, user 42 with read permission and Graph id "abc" gives Grant, User, "abc".
    /// </summary>
    public Acl ConvertMFilesAclToGraphAcl(int userId, bool hasReadPermission, Vault vault)
    {
        var graphUserInfo = GetGraphUserInfo(userId, vault);
        if (graphUserInfo == null ||
            string.IsNullOrEmpty(graphUserInfo.GraphUserId))
        {
            // Skipping users with no email address.
            return null;
        }

        return new Acl
        {
            AccessType = hasReadPermission ? AccessType.Grant : AccessType.Deny,
            Type = AclType.User,
            Value = graphUserInfo.GraphUserId
        };
    }

    /// <summary>
    /// M-Files administrators can see any item, regardless of ACLs.
    /// </summary>
    public void OverrideMfAdminPermissions(Dictionary<int, Acl> effectivePermissions, Vault vault)
    {
        // The admin set is read from the vault only while the bag is empty, so later calls reuse
        // the first set that was loaded.
        CacheMfAdmins(vault);

        foreach (var adminId in MfAdminCache)
        {
            var graphUserInfo = GetGraphUserInfo(adminId, vault);
            if (graphUserInfo == null || string.IsNullOrEmpty(graphUserInfo.GraphUserId))
            {
                // Skipping the user as they have no email address.
                continue;
            }

            // Grant access to the admin.
            var acl = new Acl
            {
                AccessType = AccessType.Grant,
                Type = AclType.User,
                Value = graphUserInfo.GraphUserId
            };

            // Replaces any Grant or Deny entry already present for the admin, so admins end up
            // granted whatever their computed permission was.
            effectivePermissions.AddOrReplace(adminId, acl);
        }
    }

    private GraphUserInfo GetGraphUserInfo(int userId, Vault vault)
    {
        // TryGetValue also succeeds for a cached null, so users already known to lack an email go
        // straight back to the caller without any vault or Graph call.
        if (MFilesToGraphUserIds.TryGetValue(userId, out GraphUserInfo graphUserInfo))
        {
            return graphUserInfo;
        }

        var account = vault.TryGetLoginAccountOfUser(userId);
        var emailAddress = account?.EmailAddress;

        if (string.IsNullOrEmpty(emailAddress))
        {
            // Entra ID users always have an email address, M-Files roles and groups don't.
            MFilesToGraphUserIds[userId] = null;
            return null;
        }

        // The Graph call is blocked on synchronously. If no Graph user is found, a null id is
        // cached, and both public methods then skip that user without another lookup.
        var graphUser = _graphService?.GetUserAsync(emailAddress)?.GetAwaiter().GetResult();
        var userAccount = vault.TryGetUserAccount(userId);
        // The flag records whether the account holds either admin role, using the same test that
        // CacheMfAdmins uses.
        graphUserInfo = new GraphUserInfo(graphUser?.Id, CanMfAdminReadAlways(userAccount));

        MFilesToGraphUserIds[userId] = graphUserInfo;

        return graphUserInfo;
    }

    private static void CacheMfAdmins(Vault vault)
    {
        if (!MfAdminCache.IsEmpty)
        {
            return;
        }

        // Only enabled accounts with an admin role are kept. A null vault or a null account list
        // gives an empty list and leaves the bag empty, so the next call tries again.
        var admins = vault?.TryGetUserAccounts()
                         ?.Where(CanMfAdminReadAlways)
                         .Where(t => t.Enabled)
                         .Select(t => t.ID)
                         .ToList()
                     ?? new List<int>();

        foreach (var admin in admins)
        {
            MfAdminCache.Add(admin);
        }
    }

    private static bool CanMfAdminReadAlways(UserAccount userAccount)
    {
        if (userAccount == null)
        {
            return false;
        }

        // VaultRoles is a flags value, and either of the two role flags is enough to count as an
        // admin.
        return userAccount.VaultRoles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl)
               || userAccount.VaultRoles.HasFlag(MFUserAccountVaultRole.MFUserAccountVaultRoleVaultRestrictedAdmin);
    }
}
