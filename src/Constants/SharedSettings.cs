/*
 * Key names for connection state, ingested item count, schema operation and sync timestamps. Each
 * value equals its constant name through nameof, so renaming changes the key.
 */
namespace GraphConnector.Constants
{
    public static class SharedSettings
    {
        public const string ConnectionState = nameof(ConnectionState);

        public const string IngestedItemsCount = nameof(IngestedItemsCount);

        public const string SchemaRegistrationOperation = nameof(SchemaRegistrationOperation);

        public const string QuickSyncTimestampUtc = nameof(QuickSyncTimestampUtc);

        public const string FullSyncTimestampUtc = nameof(FullSyncTimestampUtc);
    }
}
