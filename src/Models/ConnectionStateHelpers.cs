/*
 * Extension checks on ConnectionState that say which operations the current lifecycle state
 * permits; each is a plain comparison against a fixed set of states, with no side effects.
 */
namespace GraphConnector.Models
{
    public static class ConnectionStateHelpers
    {
        public static bool AllowsConnectionDetailsChange(
            this ConnectionState connectionState)
        {
            // Only if we're not yet sure if we've created the connection
            return
                connectionState == ConnectionState.Draft ||
                connectionState == ConnectionState.ErrorInCreation;
        }

        public static bool AllowsSchemaChange(
            this ConnectionState connectionState)
        {
            // Schema changes are allowed in every state up to registration, including both
            // creation and registration error states; RegisteringSchema, Active and Deleted are
            // among those excluded.
            return
                connectionState == ConnectionState.Draft ||
                connectionState == ConnectionState.CreatingConnection ||
                connectionState == ConnectionState.ConnectionCreated ||
                connectionState == ConnectionState.ErrorInCreation ||
                connectionState == ConnectionState.ErrorInSchemaRegistration;
        }

        public static bool AllowsConnectionDeletion(
            this ConnectionState connectionState)
        {
            // Written as an exclusion list, so any state not named here, including
            // ErrorInDeletion, permits deletion, which lets a failed deletion be retried.
            return
                connectionState != ConnectionState.Draft &&
                connectionState != ConnectionState.CreatingConnection &&
                connectionState != ConnectionState.Deleted &&
                connectionState != ConnectionState.ErrorInCreation;
        }

        public static bool AllowsConnectionCreation(
            this ConnectionState connectionState)
        {
            return 
                connectionState == ConnectionState.Draft ||
                connectionState == ConnectionState.ErrorInCreation;
        }

        public static bool AllowsSchemaRegistration(
            this ConnectionState connectionState)
        {
            // RegisteringSchema is included, so registration can be requested again while an
            // earlier one is still recorded as in progress.
            return
                connectionState == ConnectionState.ConnectionCreated ||
                connectionState == ConnectionState.ErrorInSchemaRegistration ||
                connectionState == ConnectionState.RegisteringSchema;
        }

        public static bool AllowsSync(this ConnectionState connectionState)
        {
            return connectionState == ConnectionState.Active;
        }

        public static bool AllowsPurge(this ConnectionState connectionState)
        {
            return connectionState == ConnectionState.Active;
        }
    }
}
