/*
 * Client-side settings for a managed service. The four-argument constructor validates its inputs
 * and fills in defaults, including a runtime root under the common application data folder. The
 * five-argument constructor chains to it first and then replaces that root with the given
 * directory, creating the directory if it is missing. RuntimeDirectory and ConnectionString both
 * combine the root with ServiceName.
 */
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;
using System;
using System.IO;
using System.Reflection;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ClientConfiguration
    {
        /// <summary>
        /// Guards the setters of Credentials and EmergencyNotification, and it is created in the
        /// four-argument constructor that every instance passes through.
        /// </summary>
        private object myLock;
        private ServiceNotification _notif_settings;
        private ClientCredential _credentials;
        private String _runtimeDirectory;

        public ClientConfiguration(string rootRuntimeDirectory, string url, string serviceName, SERVICE_TYPE type, string auth_url)
            : this(url, serviceName, type, auth_url)
        {
            // The chained constructor has already run, so a bad url, service name, type or
            // auth_url throws before this root check is reached.
            if (String.IsNullOrWhiteSpace(rootRuntimeDirectory))
                throw new ArgumentNullException("rootRuntimeDirectory");

            if (!Directory.Exists(rootRuntimeDirectory))
                Directory.CreateDirectory(rootRuntimeDirectory);

            // Replaces the default root set by the chained constructor.
            _runtimeDirectory = rootRuntimeDirectory;
        }
        /// <summary>
        /// Every argument is required; SERVICE_TYPE.UNKNOWN counts as missing.
        /// </summary>
        public ClientConfiguration(string url, string serviceName, SERVICE_TYPE type, string auth_url)
        {
            // ArgumentNullException is thrown for whitespace-only strings as well as for null or
            // empty ones.
            if (type == SERVICE_TYPE.UNKNOWN)
                throw new ArgumentNullException("type");
            if (String.IsNullOrWhiteSpace(url))
                throw new ArgumentNullException("url");
            if (String.IsNullOrWhiteSpace(auth_url))
                throw new ArgumentNullException("auth_url");
            if (String.IsNullOrWhiteSpace(serviceName))
                throw new ArgumentNullException("serviceName");         
              

            ServiceType = type;
            ServiceName = serviceName;
            _runtimeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Vendor")+"\\";
            // The directory of the executing assembly with a trailing backslash appended.
            ApplicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";           
            DatabaseFilename = "data.db";
            // Created here, so both constructors end up with a lock before any setter can run.
            myLock = new object();
            ForceSSL = false;
            ServiceDisplayName = serviceName;
            ServiceDescription = "Someone should change this....";
            ServiceRefreshInterval = 30000;
            UploadLogs = false;
            ManagementURL = url;
            AuthenticationURL = auth_url;
        }

        public String ServiceName { get; private set; }
        public String ManagementURL { get; private set; }
        public String AuthenticationURL { get; private set; }
        public SERVICE_TYPE ServiceType { get; private set; }
        public String ApplicationDirectory { get; private set; }

        public ClientCredential Credentials
        {
            get
            {
                return _credentials;
            }
            set
            {
                lock (myLock)
                {
                    _credentials = value;
                }
            }
        }
        public ServiceNotification EmergencyNotification
        {
            get
            {
                return _notif_settings;
            }
            set
            {
                lock (myLock)
                {
                    _notif_settings = value;
                }
            }
        }

        public Boolean ForceSSL { get; set; }        
        public Boolean UploadLogs { get; set; }

        public String DatabaseFilename { get; set; }
        public String ServiceDisplayName { get; set; }
        public String ServiceDescription { get; set; }
        public int ServiceRefreshInterval { get; set; }
              
        public String RuntimeDirectory
        {
            get
            {
                // A separator is added only when the root lacks one. For example, root "C:\data"
                // and service "svc" give "C:\data\svc".
                return _runtimeDirectory + (_runtimeDirectory.EndsWith("\\") ? ServiceName : "\\" + ServiceName);
            }
        }

        /// <summary>
        /// With root "C:\data", service "svc" and the default file name this gives "Data
        /// Source=C:\data\svc\data.db;Version=3;".
        /// </summary>
        public String ConnectionString { get { return String.Format("Data Source={0};Version=3;", _runtimeDirectory+"\\"+ServiceName+"\\"+DatabaseFilename); } }

        public bool OfflineMode { get; set; }
        public string TenantURL { get; set; }
    }
}
