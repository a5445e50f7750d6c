/*
 * Command names whose values equal their constant names through nameof, so renaming a constant
 * changes its string too.
 */
namespace GraphConnector.Constants
{
    public static class Commands 
    {
        public const string Create = nameof(Create);

        public const string Delete = nameof(Delete);

        public const string RegisterSchema = nameof(RegisterSchema);

        public const string SyncData = nameof(SyncData);

        public const string PurgeData = nameof(PurgeData);

        public const string SyncAcls = nameof(SyncAcls);
    }
}
