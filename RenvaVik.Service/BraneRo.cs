/*
 * Runs as a Windows service whose start-up prepares local files, then sets up and starts a
 * managed-service host, and whose stop only stops that host. OnStart applies installer-supplied
 * settings to the executable's configuration before ConfigureManagedService reads the tenant and
 * endpoint URLs, so those reads return the new values. ConfigureManagedService creates the logger
 * and both hosts. OnStart and OnStop use them, so it must run first. Each file and registry helper
 * swallows its own exceptions.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Configuration;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

using Brividor.Management.Client.Core.Service;
using Brividor.Management.Client.Core.Subsystem;
using Brividor.Management.Client.Service.Utils;

using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;

using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Resources;
using RenvaVik.ExceptionHandling;
using RenvaVik.Parser.PrintQueue;
using RenvaVik.Parser.RequestParsers;
using RenvaVik.Pdf.PdfConverter;
using RenvaVik.Print.PrintDocument;
using RenvaVik.Service.Helper;
using RenvaVik.WebApi;
using RenvaVik.WebApi.Unity;
using RenvaVik.Service.ServiceImplementation;
using Brividor.Management.Shared.Models.Settings;
using RenvaVik.DAL;
using Newtonsoft.Json;

namespace RenvaVik.Service
{
    public class BraneRo : ServiceBase
    {
        private ServiceImplementation.ServiceHost _ServiceHost;
        private ManagedServiceHost _managedServiceHost;
        /// <summary>
        /// Null until ConfigureManagedService runs, so the helpers called earlier in OnStart cannot
        /// log.
        /// </summary>
        ILogger _logger;
        private IContainer components = null;

        public BraneRo()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            CreateDefaultPdfFolder();
            // This must finish before ConfigureManagedService. The URL getters refresh appSettings
            // on every read and so return the values this step saves.
            UpdateConfigFile();
            CopyMsiLog();

            // Replaces the process-wide ServicePointManager protocol set with TLS 1.2, 1.1 and 1.0
            // before any management connection is made.
            ServicePointManager.SecurityProtocol
                   = SecurityProtocolType.Tls12
                   | SecurityProtocolType.Tls
                   | SecurityProtocolType.Tls11;

            ConfigureManagedService();

            _logger.LogMessage("COnfiguration is ready.", LogCategory.Information);

            _managedServiceHost.Start();

            // These last two steps run only if Start returns. An exception from any earlier
            // unguarded step fails OnStart, and then neither the status file nor the run key is
            // written.
            UpdateAPSSTATUS();

            AddAutoStartKey();

        }

        /// Configure ManagedService Agent===========================================
        private void ConfigureManagedService()
        {
            string serviceName = RenvaVikResources.ServiceName; //<--APS Client Service name
            string serviceDisplayName = RenvaVikResources.ServiceDisplayName; //<--APS Client Service Display Name

            // Builds the client configuration from the management and auth URLs in appSettings,
            // with the service name as the registration identity and the print service type.
            ClientConfiguration config = new ClientConfiguration(ApplicationConfiguration.APP_SERVICE_MGMT_URL, serviceName, SERVICE_TYPE.ATLAS_PRINT, ApplicationConfiguration.APP_SERVICE_AUTH_URL);
            config.ForceSSL = false;
            // For example, a display name of "Print" and a service name of "Svc" give "Print
            // (Svc)".
            config.ServiceDisplayName = String.Format("{0} ({1})", serviceDisplayName, serviceName);
            config.ServiceDescription = "Atlas Printing Solution";
            config.TenantURL = ApplicationConfiguration.TenantURL; //<--APS Client Tenant URL
            config.ServiceRefreshInterval = 30000;
            config.UploadLogs = false;
            config.DatabaseFilename = "data.db";
            config.EmergencyNotification = new ServiceNotification()
            {
                Method = EMERGENCY_NOTIF_TYPE.EMAIL,
                EmailDestination = "it_errors@vendor.example",
                EmailSender = "autosupport@vendor.example",
                EmailServer = "192.168.151.15",
                PostDestination = "it_error@vendor.example",
                PostURL = @"https://smtp.vendor.example"
            };


            _logger = new RenvaVikLogging();

            _logger.LogMessage("==========================================================================================================================", LogCategory.Information);
            _logger.LogMessage("==========================================================================================================================", LogCategory.Information);
            _logger.LogMessage(string.Format("{0} is Starting.. Registered/Registering under {1}", config.ServiceName, config.TenantURL), LogCategory.Information);

            // ForceSSL was set to false just above, so this branch always runs. It installs a
            // process-wide callback that accepts a server certificate only when validation
            // reported no policy errors.
            if (!config.ForceSSL)
            {
                ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            }

            _ServiceHost = new ServiceImplementation.ServiceHost(_logger);
            // Blocks until the asynchronous read finishes. When the secret file is absent, the
            // result is null and the managed host gets a configuration without credentials.
            config.Credentials = _ServiceHost.ReadServiceCredentialAsync(config).Result;
            _managedServiceHost = new ManagedServiceHost(config, _ServiceHost, _logger);
        }


        protected override void OnStop()
        {
            _managedServiceHost.Stop();
        }

        private void AddAutoStartKey()
        {
            try
            {
                // Deleting the value first makes the null check below true whenever the key opens.
                // The entry is therefore rewritten on every start with the current base directory.
                RemoveAutoStartKey();

                string appPath = AppDomain.CurrentDomain.BaseDirectory;
                string monitorName = "APSClientMonitor";
                appPath += monitorName + ".exe";

                //----- Setting auto run key in the registry
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                // OpenSubKey returns null when the key is missing. The resulting exception is
                // swallowed by the empty catch, and no auto-start entry is written.
                if (rk.GetValue(monitorName, null) == null)
                {
                    rk.SetValue(monitorName, appPath);
                }
                rk.Close();
            }
            catch { }
        }

        public static void RemoveAutoStartKey()
        {
            try
            {
                string monitorName = "APSClientMonitor";

                //----- Removing auto run key from the registry
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                // Passing false makes a missing value a no-op, so this can be called whether or
                // not an entry exists. Being public and static, it needs no service instance.
                rk.DeleteValue(monitorName, false);
                rk.Close();
            }
            catch { }
        }

        private void UpdateAPSSTATUS()
        {
            try
            {
                // Points to a fixed status file two folders below the machine-wide application
                // data folder. WriteAllText does not create missing folders, so the write fails
                // silently if they are absent.
                string appdata_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Atlas Development\", "ATLASPrintService\\APSSTATUS");
                File.WriteAllText(appdata_path, "Updated");
            }
            catch
            { }
        }

        //This will only work if we perform new install using a new interface.
        private void UpdateConfigFile()
        {
            // Copies settings that the installer left under the Windows temp folder into this
            // executable's appSettings, then deletes that file so later starts find nothing to
            // apply.
            try
            {
                //get the path .config values from new interface temporary path.
                string filePath = Environment.ExpandEnvironmentVariables("%SystemRoot%\\Temp\\NorthwindPrintService") + "\\SPSUser.config";
                string xmlNode = @"userinputs";
                // Any local user can create files in the shared temp folder, so only a file owned
                // by the administrators or the system account is taken.
                if (File.Exists(filePath) && File.GetAccessControl(filePath).GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
                    && (owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || owner.IsWellKnown(WellKnownSidType.LocalSystemSid)))
                {
                    //Refresh the Service config path to load updated config changes.
                    Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // Each ReadXmlValues call reloads the file. If any lookup throws, nothing is
                    // saved and the file stays, because Save and Delete come only after all three
                    // reads.
                    config.AppSettings.Settings["ListenerPort"].Value = ReadXmlValues(filePath, xmlNode, "ListenerPort");
                    config.AppSettings.Settings["ServiceUserAccount"].Value = ReadXmlValues(filePath, xmlNode, "ServiceUserAccount");
                    config.AppSettings.Settings["TenantURL"].Value = ReadXmlValues(filePath, xmlNode, "TenantURL");
                    config.Save(ConfigurationSaveMode.Modified);
                    System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                    File.Delete(filePath);
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Returns the value attribute of the first child of the named element whose key attribute
        /// equals key, or null when no child matches. For example, key ListenerPort and a child
        /// with key="ListenerPort" value="8080" give "8080".
        /// </summary>
        private string ReadXmlValues(string filepath, string node, string key)
        {
            XmlDocument document = new XmlDocument();
            document.Load(filepath);
            foreach (XmlNode xmlNode1 in document.SelectSingleNode(node).ChildNodes)
            {
                // A child without a key or value attribute, or a missing root element, raises a
                // NullReferenceException. That exception reaches UpdateConfigFile's catch.
                if (xmlNode1.Attributes["key"].Value == key)
                {
                    return xmlNode1.Attributes["value"].Value;
                }
            }
            return null;
        }
        private void CreateDefaultPdfFolder()
        {
            try
            {
                //create default pdf folder to trace silent print.
                string filePath = AppDomain.CurrentDomain.BaseDirectory + "\\PDF";
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Moves the installer's log from the Windows temp folder into the base directory,
        /// overwriting any earlier copy. The source is deleted only after the copy succeeds.
        /// </summary>
        private void CopyMsiLog()
        {
            //MSI log remove from temp folder and need to available in APS Log.
            try
            {
                string sourcePath = Environment.ExpandEnvironmentVariables("%SystemRoot%\\Temp\\NorthwindPrintService") + "\\MSILog.TXT";
                string destFile = AppDomain.CurrentDomain.BaseDirectory + "\\MSILog.TXT";

                if (File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, destFile, true);
                    File.Delete(sourcePath);
                }
            }
            catch (Exception)
            { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "BraneRo";
        }
    }
}
