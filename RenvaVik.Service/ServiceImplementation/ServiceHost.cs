/*
 * Supplies the management host with its subsystems and keeps the service's credentials in a local
 * file encrypted with the machine's data protection key. CreateAsyncSubsystem maps the update and
 * listener subsystem types to their implementations, and the synchronous factory supplies none.
 * The three credential methods share one path, the runtime directory plus the library's secret
 * file name. A save is therefore what a later read returns, and a remove deletes it before
 * reporting the service as uninstalled to the management server.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Brividor.Management.Client.Core.Service;
using Brividor.Management.Client.Core.Subsystem;
using Brividor.Management.ClientSDK.Http;
using Brividor.Management.Client.Service.Utils;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace RenvaVik.Service.ServiceImplementation
{
    class ServiceHost : AbstractSubsystemHostAsync
    {
        /// <summary>
        /// ServiceHost Constructor
        /// </summary>
        public ServiceHost(ILogger logger) : base(logger)
        {
            this._logger = logger;
        }

        public override ISubsystemImplementation CreateSubsystem(SUBSYSTEM_TYPE type)
        {
            // Returns null for every type, so only the asynchronous factory produces subsystems.
            return null;
        }

        public override ISubsystemImplementationAsync CreateAsyncSubsystem(SUBSYSTEM_TYPE type)
        {
            switch (type)
            {
                case SUBSYSTEM_TYPE.SERVICE_UPDATE:
                    return new AutoUpdateSubsystemAsync();
                case SUBSYSTEM_TYPE.ATLASPRINTSERVICE_LISTENER:
                    return new SubSystemImplementation.SilentPrintSubSystem();
                // Any other type falls through to the null return below.
                default: //unknown 
                    break;
            }
            return null;
        }

        /// <summary>
        /// Read Service credential from local file
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public override async Task<ClientCredential> ReadServiceCredentialAsync(ClientConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            var fpath = Path.Combine(config.RuntimeDirectory, AppUtils.SERVICE_SECRET_FILENAME);
            // A missing file is logged as an error but not thrown. The null result leaves the
            // configuration without credentials.
            if (!File.Exists(fpath))
            {
                _logger.Error($"Service secret file not found: {fpath}");
                return null;
            }

            _logger.LogMessage($"Read Service credential file: {fpath}", LogCategory.Information);
            using (var stream = File.OpenRead(fpath))
            {
                byte[] enc_data = new byte[stream.Length];
                await stream.ReadAsync(enc_data, 0, enc_data.Length);
                // LocalMachine scope lets any account on this machine decrypt the data, but data
                // protected on another machine fails here with a CryptographicException.
                byte[] dec_data = ProtectedData.Unprotect(enc_data, null, DataProtectionScope.LocalMachine);

                // Decodes with the system default encoding, which matches the encoding
                // SaveServiceCredentialAsync used to write the bytes.
                return JsonConvert.DeserializeObject<ClientCredential>(Encoding.Default.GetString(dec_data));
            }
        }

        /// <summary>
        /// Save Service credential in local file
        /// </summary>
        /// <param name="config"></param>
        /// <param name="credentials"></param>
        /// <returns></returns>
        public async override Task SaveServiceCredentialAsync(ClientConfiguration config, ClientCredential credentials, System.Threading.CancellationToken token)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            var fpath = Path.Combine(config.RuntimeDirectory, AppUtils.SERVICE_SECRET_FILENAME);
            // The runtime directory is created on demand, so the first save after install does not
            // fail for lack of it.
            if (!Directory.Exists(config.RuntimeDirectory))
            {
                _logger.Warning($"Create directory: {config.RuntimeDirectory}");
                Directory.CreateDirectory(config.RuntimeDirectory);
            }

            if (File.Exists(fpath))
            {
                // An existing file only triggers a warning; FileMode.Create below truncates and
                // replaces it.
                _logger.Warning($"Overwrite Service credential file: {fpath}");
            }

            var bytes = Encoding.Default.GetBytes(JsonConvert.SerializeObject(credentials));
            // The null optional entropy must match the null passed to Unprotect, or reading back
            // fails.
            byte[] enc_data = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);

            using (var stream = File.Open(fpath, FileMode.Create))
            {
                await stream.WriteAsync(enc_data, 0, enc_data.Length);
            }
        }

        /// <summary>
        /// Remove Service credential from local file
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public override async Task RemoveServiceCredentialAsync(ClientConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            var fpath = Path.Combine(config.RuntimeDirectory, AppUtils.SERVICE_SECRET_FILENAME);
            if (File.Exists(fpath))
            {
                _logger.Warning($"Delete Service secret: {fpath}");
                // The local secret is deleted before the server is notified, so it is gone even if
                // posting the state throws.
                File.Delete(fpath);
            }

            using (var client = new ManagedServiceClient(config, null))
            {
                // The uninstall report identifies the service by the Id from the configuration's
                // credentials, so Credentials must be non-null here.
                var serviceState = new ManagedServiceState()
                {
                    Description = $"Service removed on {DateTimeOffset.Now}",
                    Timestamp = DateTimeOffset.Now,
                    ServiceId = config.Credentials.Id,
                    State = SERVICE_STATE.UNINSTALLED
                };

                _logger.Verbose($"Update service state {serviceState.ServiceId + "-" + serviceState.State}");
                client.PostManagedServiceState(serviceState);
            }

            await Task.Delay(1000);//give the state update a second
        }
    }
}
