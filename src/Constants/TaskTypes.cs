/*
 * Task type names, each equal to its constant name through nameof, so renaming a constant also
 * changes the string matched against it.
 */
namespace GraphConnector.Constants
{
    public static class TaskTypes 
    {
        public const string OnDemandCreate = nameof(OnDemandCreate);

        public const string OnDemandRegisterSchema = nameof(OnDemandRegisterSchema);

        public const string OnDemandDestroy = nameof(OnDemandDestroy);

        public const string OnDemandSyncData = nameof(OnDemandSyncData);

        public const string OnDemandPurgeData = nameof(OnDemandPurgeData);

        public const string QuickSyncAll = nameof(QuickSyncAll);

        public const string FullSyncAll = nameof(FullSyncAll);

        /// <summary>
        /// AclSync is the task type that AclSyncSettings binds to the scheduled queue through its
        /// recurring-operation attribute.
        /// </summary>
        public const string AclSync = nameof(AclSync);

        public const string SyncItem = nameof(SyncItem);

        public const string DeleteItem = nameof(DeleteItem);

        public const string DeleteNonMatchingAdditionalSearchItems = nameof(DeleteNonMatchingAdditionalSearchItems);

        public const string UserGroupsSync = nameof(UserGroupsSync);

        public const string RefreshIngestedItemsCount = nameof(RefreshIngestedItemsCount);
    }
}
