/*
 * Mirrors the vault's user groups into Microsoft Graph external-connection groups, and can remove
 * them again. SyncUserGroups works in two passes. First it deletes and recreates one external
 * group per vault group, plus one extra admin group. Then it fills each group with members, and
 * fills the admin group from accounts with the full-control vault role. DeleteUserGroups removes
 * the same set of groups. Each per-group and per-member step catches its own errors, logs a
 * warning and returns false, so one bad group or member does not stop the rest; Graph calls are
 * blocked on with GetAwaiter().GetResult(), so every method runs synchronously.
 */
using GraphConnector.Helpers;
using GraphConnector.Models;
using Microsoft.Graph.Models.ExternalConnectors;
using System;
using System.Collections.Generic;
using System.Linq;
using UserGroup = MFilesAPI.UserGroup;
using Vault = MFilesAPI.Vault;

namespace GraphConnector.Services.Sync
{
	/// <summary>
	/// User group sync service implementation
	/// </summary>
	public class GroupSyncService : IGroupSyncService
	{
		/// <summary>
		/// Every Graph read and write in this class goes through this service; the constructor
		/// rejects null, so it is set for the object's lifetime.
		/// </summary>
		private readonly IGraphService _graphService;
		private readonly MFiles.VAF.Configuration.Logging.ILogger _logger;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="graphService">Microsoft Graph service</param>
		/// <param name="logger">Logger</param>
		public GroupSyncService(IGraphService graphService, MFiles.VAF.Configuration.Logging.ILogger logger)
		{
			_graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
			// A null logger is replaced by a logger for this class, so log output is still
			// produced.
			_logger = logger ?? MFiles.VAF.Configuration.Logging.LogManager.GetLogger(typeof(GroupSyncService));
		}

		/// <inheritdoc />
		public bool DeleteUserGroups(string connectionId, Vault vault)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (vault == null)
			{
				throw new ArgumentNullException(nameof(vault));
			}

			// The outer logging context is keyed by connection ID; the helper methods nest
			// contexts for the group ID and member ID inside it.
			using (var loggingContext = _logger?.BeginLoggingContext($"{connectionId}"))
			{
				var success = true;

				// A null UserGroupOperations or a null group list becomes an empty list, in which
				// case only the admin group below is deleted.
				var userGroups = vault.UserGroupOperations?.GetUserGroups()?.Cast<UserGroup>()?.ToList()
					?? new List<UserGroup>();
				loggingContext?.Info($"Deleted total of {userGroups.Count} groups.");
				foreach (var userGroup in userGroups)
				{
					// The &= operator always evaluates the right side, so every group is attempted
					// even after an earlier one has failed.
					success &= DeleteUserGroup(connectionId, userGroup.ToExternalGroup(), loggingContext);
				}

				// The admin group has no vault group behind it, so it is deleted separately; this
				// is why the total logged next is the vault count plus one.
				success &= DeleteUserGroup(connectionId, UserGroupHelpers.ToExternalAdminGroup(), loggingContext);

				loggingContext?.Info($"Deleted total of {userGroups.Count + 1} groups.");

				return success;
			}
		}

		/// <inheritdoc />
		public bool SyncUserGroups(string connectionId, Vault vault)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (vault == null)
			{
				throw new ArgumentNullException(nameof(vault));
			}

			using (var loggingContext = _logger?.BeginLoggingContext($"{connectionId}"))
			{
				try
				{
					// Null group sources become an empty list, as in DeleteUserGroups.
					var userGroups = vault.UserGroupOperations?.GetUserGroups()?.Cast<UserGroup>()?.ToList()
						?? new List<UserGroup>();

					// An empty list is only logged; the admin group is still recreated and
					// populated below.
					if (!userGroups.Any())
					{
						loggingContext?.Info($"No user groups to sync");
					}

					// The plus one is the admin group: for example, 3 vault groups give a total of
					// 4.
					loggingContext?.Debug($"Recreating total of {userGroups.Count + 1} user groups");

					var success = true;

					var externalAdminGroup = UserGroupHelpers.ToExternalAdminGroup();

					foreach (var group in userGroups)
					{
						// The call sits on the left of the non-short-circuit &, so it runs for
						// every group even once success is false.
						success = RecreateGroup(connectionId, group, loggingContext) & success;
					}

					// The call is on the left of &&, so it always runs; with success on the left,
					// an earlier failure would skip recreating the admin group.
					success = RecreateExternalGroup(connectionId, externalAdminGroup, loggingContext) && success;

					var populatingMembersMessage = $"Populating members of total of {userGroups.Count + 1} user groups";
					loggingContext?.Debug($"{populatingMembersMessage}");
					// Members are added only after every group has been deleted and created again,
					// so each external group starts empty and memberships no longer present in the
					// vault are not carried over.
					foreach (var group in userGroups)
					{
						// This returns false only when the whole group fails, not when some
						// members are skipped, so success reflects group-level errors.
						success = SyncExternalGroupMembers(connectionId, vault, group, loggingContext) && success;
					}

					success = SyncExternalAdminGroup(connectionId, vault, loggingContext) && success;

					if (success)
					{
						var syncedMessage = $"Successfully synced total of {userGroups.Count + 1} user groups";
						loggingContext?.Info($"{syncedMessage}");
					}
					else
					{
						loggingContext?.Warn($"There were some errors while syncing user groups");
					}

					return success;
				}
				catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
				{
					// Exceptions reach here from code outside the inner try blocks, such as
					// reading the vault's groups; Graph OData errors are logged with their
					// detailed message.
					loggingContext?.Warn(ex, $"Error syncing user groups. {ex.GetDetailedMessage()}");

					return false;
				}
				catch (Exception ex)
				{
					loggingContext?.Warn(ex, $"Error syncing user groups. {ex.Message}. {ex.InnerException}");

					return false;
				}
			}
		}

		/// <summary>
		/// Recreate group
		/// </summary>
		/// <param name="group">M-Files user group</param>
		/// <param name="connectionId">Connection configuration ID</param>
		/// <param name="parentLoggingContext">Parent logging context</param>
		/// <returns>true, when successful</returns>
		private bool RecreateGroup(string connectionId, UserGroup group, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (group == null)
			{
				throw new ArgumentNullException(nameof(group));
			}

			using (var loggingContext = parentLoggingContext?.BeginLoggingContext($"{group.ID}"))
			{
				try
				{
					// Deleting first, then creating only if missing, leaves a fresh group with no
					// members. The delete step treats a group that does not exist as a normal
					// case.
					var graphGroup = group.ToExternalGroup();

					DeleteExternalGroup(connectionId, graphGroup, loggingContext);
					CreateExternalGroupIfDoesNotExist(connectionId, graphGroup, loggingContext);

					return true;
				}
				catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
				{
					loggingContext?.Warn(ex, $"Error recreating user group. {ex.GetDetailedMessage()}");
					return false;
				}
				catch (Exception ex)
				{
					loggingContext?.Warn(ex, $"Error recreating user group: {ex.Message}: {ex.InnerException}");
					return false;
				}
			}
		}

		/// <summary>
		/// Same delete-then-create sequence as RecreateGroup, but for a ready-made ExternalGroup;
		/// SyncUserGroups uses it for the admin group.
		/// </summary>
		private bool RecreateExternalGroup(string connectionId, ExternalGroup externalAdminGroup, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (externalAdminGroup == null)
			{
				throw new ArgumentNullException(nameof(externalAdminGroup));
			}

			using (var loggingContext = parentLoggingContext?.BeginLoggingContext($"{externalAdminGroup.Id}"))
			{
				try
				{
					DeleteExternalGroup(connectionId, externalAdminGroup, loggingContext);
					CreateExternalGroupIfDoesNotExist(connectionId, externalAdminGroup, loggingContext);

					return true;
				}
				catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
				{
					loggingContext?.Warn(ex, $"Error recreating user group {externalAdminGroup.Id}. {ex.GetDetailedMessage()}");
					return false;
				}
				catch (Exception ex)
				{
					loggingContext?.Warn(ex, $"Error recreating user group {externalAdminGroup.Id}. {ex.Message}. {ex.InnerException}");
					return false;
				}
			}
		}

		/// <summary>
		/// Converts any exception from the delete into a logged warning and false, so
		/// DeleteUserGroups can keep going with the next group.
		/// </summary>
		private bool DeleteUserGroup(string connectionId, ExternalGroup group, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (group == null)
			{
				throw new ArgumentNullException(nameof(group));
			}

			using (var loggingContext = parentLoggingContext?.BeginLoggingContext($"{group.Id}"))
			{
				try
				{
					loggingContext?.Debug($"Deleting domain group");
					DeleteExternalGroup(connectionId, group, parentLoggingContext);
					loggingContext?.Debug($"Deleted domain group");
					return true;
				}
				catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
				{
					loggingContext?.Warn(ex, $"Error deleting user group. {ex.GetDetailedMessage()}");
					return false;
				}
				catch (Exception ex)
				{
					loggingContext?.Warn(ex, $"Error deleting user group. {ex.Message}. {ex.InnerException}");
					return false;
				}
			}
		}

		/// <summary>
		/// Synchrnonize M-Files group members as external Microsoft Graph group members
		/// </summary>
		/// <param name="vault">Vault</param>
		/// <param name="group">M-Files user group</param>
		/// <param name="connectionId">External connection ID</param>
		/// <param name="parentLoggingContext">Parent logging context</param>
		/// <returns>true, when successful</returns>
		private bool SyncExternalGroupMembers(string connectionId, Vault vault, UserGroup group, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (vault == null)
			{
				throw new ArgumentNullException(nameof(vault));
			}

			if (group == null)
			{
				throw new ArgumentNullException(nameof(group));
			}

			// The using declaration disposes the nested context when the method returns.
			using var loggingContext = parentLoggingContext?.BeginLoggingContext($"{group.ID}");
			try
			{
				// A null conversion result throws, is caught below, and is logged before the
				// method returns false.
				var graphGroup = group.ToExternalGroup() ?? throw new InvalidOperationException($"Error converting M-Files group {group.ID} to Graph external group.");

				parentLoggingContext?.Debug($"Getting members of external user group");

				// A null member list becomes empty, which syncs 0 members and still returns true.
				var mfilesMembers = vault.GetGraphGroupMembers(group)?.ToList() ?? new List<MFilesIdentity>();

				parentLoggingContext?.Debug($"Syncing {mfilesMembers.Count} members of external user group");

				// Count with a predicate calls SyncExternalGroupMember once per member and counts
				// the true results. For example, 5 members with 1 not found in Graph logs 4
				// synced, and the method still returns true.
				var synced = mfilesMembers.Count(mfilesMember => SyncExternalGroupMember(connectionId, graphGroup, mfilesMember, loggingContext));

				parentLoggingContext?.Info($"Synced {synced} members of external user group");

				return true;
			}
			catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
			{
				parentLoggingContext?.Warn(ex, $"Error syncing members of user group. {ex.GetDetailedMessage()}");
				return false;
			}
			catch (Exception ex)
			{
				parentLoggingContext?.Warn(ex, $"Error syncing members of user group. {ex.Message}. {ex.InnerException}");
				return false;
			}
		}

		/// <summary>
		/// Sync M-Files admin group as external Microsoft Graph admin group
		/// </summary>
		/// <param name="vault">Vault</param>
		/// <param name="connectionId">External connection ID</param>
		/// <param name="parentLoggingContext">Parent logging context</param>
		/// <returns>true, when successful</returns>
		private bool SyncExternalAdminGroup(string connectionId, Vault vault, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (vault == null)
			{
				throw new ArgumentNullException(nameof(vault));
			}

			try
			{
				// The admin group is built by a helper rather than read from the vault, and its Id
				// must match the one recreated in SyncUserGroups.
				var graphGroup = UserGroupHelpers.ToExternalAdminGroup()
					?? throw new InvalidOperationException($"Error creating M-Files admin group for connection {connectionId}.");

				parentLoggingContext?.Debug($"Getting members of external user admin group");

				// Members are the vault accounts holding the full-control role, resolved to
				// identities by GetMFilesAdminUserGroup.
				var mfilesMembers = GetMFilesAdminUserGroup(vault)?.ToList() ?? new List<MFilesIdentity>();

				parentLoggingContext?.Debug($"Syncing {mfilesMembers.Count} members of external user group");

				// Each member is logged under the parent context here, since this method opens no
				// context of its own.
				var synced = mfilesMembers.Count(mfilesMember => SyncExternalGroupMember(connectionId, graphGroup, mfilesMember, parentLoggingContext));

				parentLoggingContext?.Info($"Synced {synced} members of external user admin group");

				return true;
			}
			catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
			{
				parentLoggingContext?.Warn(ex, $"Error syncing members of admin group. {ex.GetDetailedMessage()}");
				return false;
			}
			catch (Exception ex)
			{
				parentLoggingContext?.Warn(ex, $"Error syncing members of admin group. {ex.Message}. {ex.InnerException}");
				return false;
			}
		}

		/// <summary>
		/// Sync M-Files group member as Microsoft Graph external group member.
		/// </summary>
		/// <param name="connectionId">Connection</param>
		/// <param name="graphGroup">Graph group</param>
		/// <param name="mfilesMember">M-Files member</param>
		/// <param name="parentLoggingContext">Parent logging context</param>
		/// <returns>true, when successful</returns>
		private bool SyncExternalGroupMember(string connectionId, ExternalGroup graphGroup, MFilesIdentity mfilesMember, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (graphGroup == null)
			{
				throw new ArgumentNullException(nameof(graphGroup));
			}

			// A null member counts as not synced in the caller's Count but is neither logged nor
			// treated as an error.
			if (mfilesMember == null)
			{
				// No need to log anything
				return false;
			}

			using var loggingContext = parentLoggingContext?.BeginLoggingContext($"{mfilesMember.Id}");
			try
			{
				var graphMember = UserGroupHelpers.ToIdentity(mfilesMember);

				// Check user exist in Microsoft Graph before adding it to group
				if (mfilesMember.Type == MFilesIdentityType.User)
				{
					// The lookup is by the M-Files identity Id; a null result means no matching
					// Graph user, so the member is skipped with a warning.
					var graphUser = _graphService?.GetUserAsync(mfilesMember.Id)?.GetAwaiter().GetResult();
					if (graphUser == null)
					{
						loggingContext?.Warn($"User is not found in Microsoft Graph and will not be added to external user group");
						return false;
					}

					// The Graph user's own Id replaces the M-Files-based ID, so membership points
					// at the real Graph user.
					graphMember.Id = graphUser.Id;
				}

				var result = _graphService?.AddGroupMemberAsync(connectionId, graphGroup.Id, graphMember)?.GetAwaiter().GetResult();
				// A null result is logged as an existing membership; both branches return true.
				if (result != null)
				{
					loggingContext?.Debug($"Added as member {graphMember}");
				}
				else
				{
					loggingContext?.Debug($"Already exists.");
				}
				return true;
			}
			catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
			{
				loggingContext?.Warn(ex, $"Error syncing user group member. {ex.GetDetailedMessage()}");
				return false;
			}
			catch (Exception ex)
			{
				loggingContext?.Warn(ex, $"Error syncing user group member. {ex.Message}. {ex.InnerException}");
				return false;
			}
		}

		/// <summary>
		/// Create external user group if does not exist
		/// </summary>
		/// <param name="connectionId">Connection</param>
		/// <param name="graphGroup">Graph group</param>
		/// <param name="parentLoggingContext">Parent logging context</param>
		private void CreateExternalGroupIfDoesNotExist(string connectionId, ExternalGroup graphGroup, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (graphGroup == null)
			{
				throw new ArgumentNullException(nameof(graphGroup));
			}

			// Exceptions from the lookup or the create are not caught here; they propagate to
			// RecreateGroup or RecreateExternalGroup, which log them and return false.
			var externalGroup = _graphService?.GetGroupAsync(connectionId, graphGroup.Id)?.GetAwaiter().GetResult();
			if (externalGroup == null)
			{
				parentLoggingContext?.Debug($"Creating external user group");
				_graphService?.CreateGroupAsync(connectionId, graphGroup)?.GetAwaiter().GetResult();
			}
			else
			{
				parentLoggingContext?.Debug($"External user group already exists for connection");
			}
		}

		/// <summary>
		/// Delete external group
		/// </summary>
		/// <param name="graphGroup">Graph group</param>
		/// <param name="connectionId">Connection</param>
		/// <param name="parentLoggingContext">Parent logging context</param>
		private void DeleteExternalGroup(string connectionId, ExternalGroup graphGroup, MFiles.VAF.Configuration.Logging.ILoggingContext parentLoggingContext)
		{
			if (connectionId == null)
			{
				throw new ArgumentNullException(nameof(connectionId));
			}

			if (graphGroup == null)
			{
				throw new ArgumentNullException(nameof(graphGroup));
			}

			// Only a result of true counts as a deletion; false or a null result is logged as the
			// group not existing yet. Exceptions propagate to the caller.
			if (_graphService?.RemoveGroupAsync(connectionId, graphGroup.Id)?.GetAwaiter().GetResult() == true)
			{
				parentLoggingContext?.Debug($"Deleted external user group");
			}
			else
			{
				parentLoggingContext?.Debug($"External user group does not yet exist for connection.");
			}
		}

		/// <summary>
		/// Get M-Files admin user group
		/// </summary>
		/// <param name="vault">Vault</param>
		/// <returns>User group</returns>
		public static IEnumerable<MFilesIdentity> GetMFilesAdminUserGroup(Vault vault)
		{
			// The full-control flag counts whatever other roles the account holds. A null account list
			// gives an empty ID list.
			var vaultAdminUsers = vault?.TryGetUserAccounts()
				?.Where(t => t.VaultRoles.HasFlag(MFilesAPI.MFUserAccountVaultRole.MFUserAccountVaultRoleFullControl))
				.Select(t => (int?)t.ID).ToList() ?? new List<int?>();

			// The collected account IDs are resolved into identities; a null result becomes an
			// empty sequence, so the admin group gets no members.
			return vault.GetGraphGroupMembersIdentities(vaultAdminUsers)?.ToList() ?? Enumerable.Empty<MFilesIdentity>();
		}
	}
}
