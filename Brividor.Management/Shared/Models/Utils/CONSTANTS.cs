/*
 * Shared sentinel values, a directory name and configuration key names.
 */
using Brividor.Management.Shared.Models.Enums;

namespace Brividor.Management.Shared.Models.Utils
{
    public class CONSTANTS
    {
        /// <summary>
        /// Every not-found or none sentinel here is -404, so a value alone can't tell which case it
        /// marks. Callers compare against the specific constant.
        /// </summary>
        public static int SERVICE_NOT_FOUND = -404;
        public static int SUBSYSTEM_NOT_FOUND = -404;
        public static int AGENT_NOT_FOUND = -404;
        public static int NO_RELATED_ACC = -404;
        public static int NO_CONTAINER = -404;
        public static int NO_PRODUCTS = -404;
        public static int ROOT_FOLDER_PARENT_ID = -404;

        public static string SUBSYSTEM_DIRECTORY = "subsystems";

        public static readonly string CONFIG_APP_URL = "APP_URL";
        public static readonly string CONFIG_API_URL = "APP_API_URL";
        public static readonly string CONFIG_AUTH_URL = "APP_AUTH_URL";

        public static readonly string CONFIG_APP_UNIQUE_ID = "APP_UNIQUE_ID";
        public static readonly string CONFIG_AUTH_CLIENTID = "APP_AUTH_CLIENTID";  
    }
}
