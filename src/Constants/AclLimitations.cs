/*
 * Bounds and a fallback value, in milliseconds, for the delay between effective-permission method
 * calls.
 */
namespace GraphConnector.Constants
{
    public static class AclLimitations
    {
        public const int MinEffectivePermissionsMethodDelay = 500;
        public const int MaxEffectivePermissionsMethodDelay = 2000;
        public const int DefaultEffectivePermissionsMethodDelay = 500;
    }
}
