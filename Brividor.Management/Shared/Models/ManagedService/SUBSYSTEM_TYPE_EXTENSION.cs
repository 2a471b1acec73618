/*
 * Extension methods on SUBSYSTEM_TYPE that describe per-type rules for configuration style and
 * uniqueness.
 */
namespace Brividor.Management.Shared.Models.ManagedService
{
    public static class SUBSYSTEM_TYPE_EXTENSION
    {
        public static bool UseStrongTypeConfig(this SUBSYSTEM_TYPE type)
        {
            // The only branch is default, so every subsystem type currently returns false.
            switch (type)
            {
                default:
                    return false;
            }
        }

        public static bool OnlyUniqueAllowed(this SUBSYSTEM_TYPE type)
        {
            switch(type)
            {
                // Only SERVICE_UPDATE and ATLASPRINTSERVICE_LISTENER are limited to one instance,
                // and every other type returns false.
                case SUBSYSTEM_TYPE.SERVICE_UPDATE:return true;
                case SUBSYSTEM_TYPE.ATLASPRINTSERVICE_LISTENER:return true; 
                default:
                    return false;
            }
        }
    }
}
