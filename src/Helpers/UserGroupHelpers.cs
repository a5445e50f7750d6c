using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using Microsoft.Graph.Models.ExternalConnectors;
using GraphConnector.Models;

namespace GraphConnector.Helpers
{
    /// <summary>
    /// Helper methods for M-Files user groups and Graph users.
    /// </summary>
    public static class UserGroupHelpers
    {
        /// <summary>
        /// Maps M-Files UserGroup to Graph ExternalGroup.
        /// </summary>
        /// <param name="mfilesGroup">M-Files UserGroup.</param>
        /// <returns>Graph ExternalGroup.</returns>
        public static ExternalGroup ToExternalGroup(this UserGroup mfilesGroup)
        {
            // A null group maps to null rather than throwing, so callers must check the result
            // before sending it.
            if (mfilesGroup == null)
            {
                return null;
            }

            var name = mfilesGroup.Name;
            // The numeric vault group ID becomes the external group ID, and member identities of
            // type Group use the same string, so both sides must keep this format.
            var id = mfilesGroup.ID.ToString();

            return new ExternalGroup
            {
                Id = id,
                DisplayName = name,
                Description = $"M-Files group {name}"
            };
        }

        /// <summary>
        /// Maps M-Files Admin group to Graph ExternalGroup.
        /// </summary>
        /// <returns>Admin group.</returns>
        public static ExternalGroup ToExternalAdminGroup()
        {
            // The admin group always uses ID "0", so no vault group should be mapped to that ID.
            return new ExternalGroup()
            {
                Id = Constants.AdminAcl.Id,
                DisplayName = Constants.AdminAcl.DisplayName,
                Description = Constants.AdminAcl.Description
            };
        }

        /// <summary>
        /// Gets members of a user group.
        /// </summary>
        /// <param name="vault">M-Files Vault.</param>
        /// <param name="userGroup">M-Files UserGroup.</param>
        /// <returns>Group members.</returns>
        public static IEnumerable<MFilesIdentity> GetGraphGroupMembers(this Vault vault, UserGroup userGroup)
        {
            // With a null vault or group the sequence is empty. Because this is an iterator, even
            // that check runs only when the result is enumerated.
            if (vault == null || userGroup == null)
            {
                yield break;
            }

            // Member IDs are read eagerly, but the identity lookups below run lazily, one per
            // enumerated item.
            var memberIds = GetMemberIds(vault, userGroup);
            // Get the user accounts, login accounts and user groups for all the ids.
            foreach (var identity in vault.GetGraphGroupMembersIdentities(memberIds))
            {
                yield return identity;
            }
        }

        /// <summary>
        /// Gets members of a user group.
        /// </summary>
        /// <param name="vault">M-Files Vault.</param>
        /// <param name="memberIds">Member IDs.</param>
        /// <returns>Group members.</returns>
        public static IEnumerable<MFilesIdentity> GetGraphGroupMembersIdentities(this Vault vault, IEnumerable<int?> memberIds)
        {
            // A null ID list yields nothing. Null entries are skipped one by one.
            foreach (var id in memberIds ?? new List<int?>())
            {
                if (id == null)
                {
                    continue;
                }

                // Members use signed IDs: zero or positive means a user account, negative means a
                // nested group. For example, -5 means group 5 and 5 means user 5.
                var userOrGroupId = Math.Abs(id.Value);
                if (id.Value >= 0)
                {
                    // User
                    var userAccount = vault.TryGetUserAccount(userOrGroupId);
                    // A user is published only if both the user account and its login account are
                    // enabled and the login account has an email address.
                    if (userAccount == null || !userAccount.Enabled)
                    {
                        // Ignore disabled/non-existent users
                        continue;
                    }

                    var loginAccount = vault.TryGetLoginAccountOfUser(userOrGroupId);
                    if (loginAccount == null || !loginAccount.Enabled)
                    {
                        // Ignore disabled/non-existent login accounts
                        continue;
                    }

                    var email = loginAccount?.EmailAddress;
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        // No email
                        continue;
                    }

                    // Users are identified by email address, not by vault ID, so a user whose
                    // email changes becomes a different identity.
                    yield return new MFilesIdentity
                    {
                        Id = email,
                        Type = MFilesIdentityType.User
                    };
                }
                else
                {
                    // User group
                    var userGroup = vault.TryGetUserGroup(userOrGroupId);
                    // Nested groups that cannot be found are dropped silently. Their own members
                    // are not expanded here.
                    if (userGroup != null)
                    {
                        yield return new MFilesIdentity
                        {
                            Id = userGroup.ID.ToString(),
                            Type = MFilesIdentityType.Group
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Maps an M-Files identity to Grpah Identity.
        /// </summary>
        /// <param name="mFilesIdentity">M-Files identity.</param>
        /// <returns>Graph identity.</returns>
        public static Identity ToIdentity(this MFilesIdentity mFilesIdentity)
        {
            if (mFilesIdentity == null)
            {
                return null;
            }

            // Any type other than Group maps to a user identity.
            if (mFilesIdentity.Type == MFilesIdentityType.Group)
            {
                return new Identity
                {
                    Id = mFilesIdentity.Id,
                    Type = IdentityType.ExternalGroup
                };
            }

            return new Identity
            {
                Id = mFilesIdentity.Id,
                Type = IdentityType.User
            };
        }

        /// <summary>
        /// Gets the member IDs for a group.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="userGroup">User group.</param>
        /// <returns>Member IDs.</returns>
        private static List<int?> GetMemberIds(Vault vault, UserGroup userGroup)
        {
            if (vault == null || userGroup == null)
            {
                return new List<int?>();
            }

            var members = userGroup.Members?.Cast<int?>()?.ToList();
            // Group 2 takes every user account as a member instead of the stored member list, and
            // group 1 takes only internal users. The member list stored for these groups is
            // ignored.
            if (userGroup.ID == 2)
            {
                members = vault.TryGetUserAccounts()?.Select(ua => ua?.ID)?.ToList();
            }
            else if (userGroup.ID == 1)
            {
                members = vault.TryGetUserAccounts()?
                    .Where(ua => ua?.InternalUser ?? false)
                    .Select(ua => ua?.ID)?.ToList();
            }

            // This can return null when the member collection or the account lookup yields null.
            // The caller passes that on, and the identity loop treats it as an empty list.
            return members;
        }
    }
}
