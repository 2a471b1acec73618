/*
 * Shared enumerations for service types, Windows service kinds, service states, start modes,
 * database versions, environments, log categories, products and entity kinds. They are declared in
 * a nested Enums namespace, so their full namespace is Brividor.Management.Shared.Models.Enums.
 */
namespace Brividor.Management.Shared.Models
{
    namespace Enums
    {    
        public enum SERVICE_TYPE
        {
            UNKNOWN = 0,
            ATLASCONNECT_4 = 1,
            ATLASCONNECT_5 = 2,
            FILE_MONITORING = 3,
            DEV_NO_SUBSYSTEM = 4,
            DEV_SUBSYSTEM = 5,
            WEBMONITORING = 6,
            ATLAS_PRINT = 7
        }

        public enum WIN_SERVICE_TYPE
        {
            UNKNOWN = 0,
            CACHE = 1,
            LWUTILS = 2,
            ATLASCONNECT = 3,
            SYSTEM = 4,
            AAP = 5,
            MONITORING = 6,
            FTPSHUTTLE = 7,
            MIRTH = 8,
            GENERIC = 9,
            IT = 10,
            SOCKET = 11,
            MSSQL = 12,
            SFTP= 13
        }
       
        /// <summary>
        /// Several names share a value: STOP and STOPPED are 2, STOPPING and UNINSTALLED are 3,
        /// STARTING and INSTALLED are 4, and CRASHED and THRESHOLD are 5. Such names compare equal
        /// and cannot be told apart once stored, and ToString on such a value may print either
        /// name.
        /// </summary>
        public enum SERVICE_STATE
        {
            UNKNOWN = 0,
            RUNNING = 1,

            STOP = 2,
            STOPPED = 2,

            STOPPING = 3,
            UNINSTALLED = 3,

            STARTING = 4,
            INSTALLED = 4,

            CRASHED = 5,
            THRESHOLD = 5,

            STALEFILE = 6,
            STALEFILE_THRESHOLD = 7,

            FILECOUNT_BELOW_THRESHOLD = 8,

            FOLDER_IS_CLEAN = 9,
            NO_ALERT = 10
        }

        public enum SERVICE_START_MODE
        {
            UNKNOWN = 0,
            MANUAL = 1,
            DISABLED = 2,
            AUTOMATIC = 3,
            AUTOMATIC_DELAYED = 4
        }
        public enum CACHE_VERSION
        {
            UNKNOWN = 0,
            CACHE5 = 1,
            CACHE20082 = 2,
            ENSEMBLE2012 = 3,
            ENSEMBLE2013 = 4,
            ENSEMBLE2014 = 5,
            ENSEMBLE2016 = 6,
        }

        public enum ENVIRONMENT
        {
            UNKNOWN = 0,
            LIVE = 1,
            TEST = 2,
            QA = 3,
            DEV = 4,
            OTHER = 5,
            MIXED = 6,
        }

        /// <summary>
        /// Information (0) is the default category for ILogger.LogMessage.
        /// </summary>
        public enum LogCategory
        {
            Information = 0,
            Warning = 1,
            Error = 2,
            VERBOSE = 3,
        }

        public enum PRODUCT_TYPE
        {
            UNKNOWN = 0,
            LABWORKS = 1,
            ION = 2,
            DEV = 3,
            NTI_UO = 4,
            PATIENT_PORTAL = 5,
            EMPI = 6,
            PUBLIC_HEALTH = 7,
            INTEGRATION_CLOUD = 8,
        }

        /// <summary>
        /// Members are listed out of numeric order, so refer to them by name rather than by
        /// position. Values 5 and 7 have no name.
        /// </summary>
        public enum ENTITY_TYPE
        {
            UNKNOWN = 0,
            CACHE_DB = 2,
            SERVER = 1,
            WEBSERVER = 3,
            DBSERVER = 10,
            COMSERVER = 8,
            SERVICE = 4,
            WEBSITE = 6,
            TASK = 9,
            PRODUCT = 10,
            ACWEBSITE = 11,
            MIRTHSITE = 12,
            FTPSITE = 13,
            SFTPSITE = 14,
            FTPDIRECTORY = 15,
            MANAGED_SERVICE = 16,
            SOCKETSITE = 17,
            ATLAS_PRINT = 18,
        }
    }
}
