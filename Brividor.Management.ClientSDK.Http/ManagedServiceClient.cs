/*
 * Wraps the management server's REST API under {ManagementURL}/api/v1/ for one managed service:
 * registering it, looking up its id, reporting runtime info, overall state, subsystem state and
 * protobuf-encoded log events, and checking, downloading and reporting updates. The constructor
 * builds one shared HttpClient and, when credentials are configured, fetches an OAuth
 * client-credentials token, switching the configuration to offline mode if that fails. Nine of the
 * eleven API calls first renew the token through isTokenExpired and _login, then put it on the
 * shared client as the bearer header before sending. Every call except PostServerLogEventsAsync
 * blocks on .Result. A non-success status throws from EnsureSuccessStatusCode, except the 404
 * cases handled in CheckUpdate and RetrieveServiceId.
 */
using ProtoBuf;
using Brividor.Management.Shared.Models.Alerting;
using Brividor.Management.Shared.Models.Logging;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Monitoring;
using Brividor.Management.Shared.Models.Product;
using Brividor.Management.Shared.Models.Servers;
using Brividor.Management.Shared.Models.Update;
using Brividor.Management.Shared.Models.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using IdentityModel.Client;
using Brividor.Management.Shared.Models.Enums;

namespace Brividor.Management.ClientSDK.Http
{
    public class ManagedServiceClient : IDisposable
    {
        Shared.Interfaces.ILogger _logger;
        Shared.Models.ManagedService.ClientConfiguration _config;
        /// <summary>
        /// Null until the first successful _login, and stays null if the constructor's login fails.
        /// </summary>
        TokenResponse? _token;
        /// <summary>
        /// Local clock time taken right after the token arrives; isTokenExpired measures the
        /// token's age from it.
        /// </summary>
        DateTime _loginTime;

        /// <summary>
        /// Shared by every call, so SetBearerToken changes its default Authorization header for all
        /// later requests, including those that do not set it themselves.
        /// </summary>
        HttpClient _client;

        public string Host
        {
            get
            {
                return _config.ManagementURL;
            }
        }

        /// <summary>
        /// Registers DateTimeOffsetSurrogate for DateTimeOffset on ProtoBuf's process-wide default
        /// model, so it affects every protobuf serialization in the process, not just this
        /// client's.
        /// </summary>
        public static void SetupProtobufSerializer()
        {
            ProtoBuf.Meta.RuntimeTypeModel.Default.Add(typeof(DateTimeOffset), false).SetSurrogate(typeof(DateTimeOffsetSurrogate));
        }

        /// <summary>
        /// Serializes _login so that concurrent renewals do not request tokens in parallel.
        /// </summary>
        object myLock = new object();

        /// <summary>
        /// Throws ArgumentNullException for a null config. The logger may be null; every log call
        /// is null-conditional.
        /// </summary>
        public ManagedServiceClient(
            Shared.Models.ManagedService.ClientConfiguration config,
            Shared.Interfaces.ILogger? logger = null
            )
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            _logger = logger;
            _config = config;

            // The trailing slash in the base address matters: a relative path such as
            // "service/5/log" resolves to {ManagementURL}/api/v1/service/5/log. Without the slash,
            // "v1" would be replaced. The ten-minute timeout applies to every request, including
            // package downloads.
            _client = new HttpClient()
            {
                BaseAddress = new Uri($"{_config.ManagementURL}/api/v1/"),
                Timeout = TimeSpan.FromMinutes(10)
            };
            _client.DefaultRequestHeaders
                .Accept.Add(new MediaTypeWithQualityHeaderValue("application/json")); //ACCEPT header

            _logger?.LogMessage($"API : {config.ManagementURL}");

            //if authentication needed then login
            if (config.Credentials != null)
            {
                // On a new instance _token is still null, so this is always true and a login is
                // always attempted when credentials exist.
                if (isTokenExpired())
                {
                    try
                    {
                        // Writes OfflineMode on the caller's configuration object, not on a copy.
                        _login();
                        _config.OfflineMode = false;
                    }
                    catch (Exception ex)
                    {
                        // _token stays null here, so the next call that checks isTokenExpired
                        // tries to log in again. Only DownloadUpdate consults OfflineMode.
                        _config.OfflineMode = true;
                        _logger?.Warning("Auth login failed: Attempt to run in offline mode.");
                        _logger?.Error(ex,"Unable to login");
                    }
                }
            }
        }





        /// <summary>
        /// Returns true when no token is held, or when the token's age exceeds its lifetime minus
        /// 100 seconds. Example: ExpiresIn 3600 is treated as expired once more than 3500 seconds
        /// have passed since _loginTime.
        /// </summary>
        bool isTokenExpired()
        {
            if (_token == null) { return true; }

            if ((DateTime.Now - _loginTime).TotalSeconds > _token.ExpiresIn - 100)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requests a client-credentials token with scopes "api" and "api.service", using the
        /// configured OAuth client id and secret, from {AuthenticationURL}/connect/token. A failure
        /// surfaces as an exception to the caller; the constructor catches it, but later methods do
        /// not. Blocks the calling thread on .Result.
        /// </summary>
        void _login()
        {
            _logger?.LogMessage($"Auth Call Url {_config.AuthenticationURL}");

            lock (myLock)
            {

                // Each login creates its own TokenClient over a new HttpClient, separate from
                // _client.
                TokenClient client = new TokenClient(new HttpClient(), new TokenClientOptions {
                    Address = $"{_config.AuthenticationURL}/connect/token",
                    ClientId = _config.Credentials.OAuthClientId,
                    ClientSecret = _config.Credentials.OAuthClientSecret });

                _token = client.RequestClientCredentialsTokenAsync("api api.service").Result.ThrowIfError();

                _loginTime = DateTime.Now;
            }
        }

        /// <summary>
        /// The only awaited call. It throws on null, does nothing for an empty sequence, and
        /// otherwise sends one POST to service/{credential id}/log whose body is the events
        /// serialized with protobuf as a List.
        /// </summary>
        public async Task PostServerLogEventsAsync(IEnumerable<ServerLogEvent> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Count() may enumerate the sequence, and ToList below enumerates it again, so a
            // lazily produced sequence runs twice.
            if (data.Count() == 0) { return; }

            Stopwatch stw = new Stopwatch();
            stw.Start();

            string url = $"service/{_config.Credentials.Id}/log";

            if (isTokenExpired()) { _login(); }

            _logger?.Verbose($"Send Service logs: {url}");

            using (var mem = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(mem, data.ToList());
                // Serialize leaves the stream positioned at its end. Rewinding lets StreamContent
                // read the body from the start; without it, an empty body would be sent.
                mem.Position = 0;
                var message = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
                message.Content = new StreamContent(mem);
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
                _client.SetBearerToken(_token.AccessToken);
                using (var response = await _client.SendAsync(message))
                {
                    response.EnsureSuccessStatusCode();
                    _logger?.Verbose($"PUT {url} (200) [{stw.Elapsed}]");
                }
            }
        }


        #region UPDATE 

        /// <summary>
        /// Returns the deserialized update info on success, or null when the server answers 404,
        /// which means no update. Any other failure status throws.
        /// </summary>
        public UpdateInfo? CheckUpdate()
        {
            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string _url = $"service/{_config.Credentials.Id}/Update";

            _logger?.Verbose($"Check for updates {_url}");

            _client.SetBearerToken(_token.AccessToken);

            using (var response = _client.GetAsync(_url).Result)
            {
                if (response.IsSuccessStatusCode)
                {
                    _logger?.Verbose($"GET {_url} (200) [{stw.Elapsed}]");

                    UpdateInfo? res = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateInfo>(response.Content.ReadAsStringAsync().Result);
                    return res;
                }
                if (response.StatusCode != HttpStatusCode.NotFound)
                {
                    response.EnsureSuccessStatusCode();
                }
            }

            return null;
        }

        /// <summary>
        /// Refuses to run in offline mode. On success, it writes the response body to a new
        /// temporary file and returns that file's path; the caller owns the file and must delete
        /// it. A failure status throws.
        /// </summary>
        public string? DownloadUpdate(int update_id)
        {
            if (_config.OfflineMode) { throw new Exception("Running in offline mode"); }

            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string _url = $"service/{_config.Credentials.Id}/update/{update_id}/Download";

            _logger?.Verbose($"Download update package {_url}");

            _client.SetBearerToken(_token.AccessToken);

            // GetAsync with its default completion option reads the whole package into memory
            // before the copy below runs.
            using var file = _client.GetAsync(_url).Result;
            if (file.IsSuccessStatusCode)
            {
                // GetTempFileName creates an empty file, so OpenOrCreate opens that file rather
                // than creating another.
                string fileName = Path.GetTempFileName(); //Attempt to create
                _logger?.LogMessage($"Retreaving the package from stream. Update Id :{update_id}");
                using (var fileToWriteTo = new FileStream(fileName, FileMode.OpenOrCreate))
                {
                    using (var streamToReadFrom = file.Content.ReadAsStreamAsync().Result)
                    {
                        _logger?.Verbose($"GET {_url} (200) [{stw.Elapsed}]");
                        
                        //write to file
                        streamToReadFrom.CopyTo(fileToWriteTo);
                    }
                }
                var fileSize= new FileInfo(fileName).Length;
                                _logger?.Verbose($"Package: {fileName} (lenght: {fileSize})");

                return fileName;
            }
            file.EnsureSuccessStatusCode();

            return null;
        }

        /// <summary>
        /// Retrieve Update Info - GET
        /// </summary>
        /// <param name="id"></param>
        public UpdateInfo GetUpdateInfo(int id)
        {
            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string _url = $"service/{_config.Credentials.Id}/Update/{id}";

            _logger?.Verbose($"Retrieve Update Info: {_url}");

            _client.SetBearerToken(_token.AccessToken);

            using var response = _client.GetAsync(_url).Result;
            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {_url} (200) [{stw.Elapsed}]");

                UpdateInfo res = Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateInfo>(response.Content.ReadAsStringAsync().Result);
                return res;
            }
            response.EnsureSuccessStatusCode();

            return null;
        }

        /// <summary>
        /// Send Update Info - POST
        /// </summary>
        /// <param name="info"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public void PutUpdateInfo(UpdateInfo info)
        {
            if (info == null) { throw new ArgumentNullException(nameof(info)); }

            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string _url = $"service/{info.ServiceId}/Update/";

            _logger?.Verbose($"Send Update Info: {_url}");

            info.LastUpdate = DateTimeOffset.Now;

            _client.SetBearerToken(_token.AccessToken);
            _client.PostAsync(_url, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(info), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"PUT {_url} (200) [{stw.Elapsed}]");
        }

        #endregion

        #region SERVICE SUBSYSTEM
        /// <summary>
        /// POST
        /// </summary>
        /// <param name="state"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public void PostServiceSubsystemState(ServiceSubsystemState state)
        {
            if (state == null) { throw new ArgumentNullException(nameof(state)); }

            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string url = $"service/{_config.Credentials.Id}/subsystem/{state.SubsystemId}/state";

            _logger?.Verbose($" Update service subsystem state: {url} {state.Description}");

            state.Timestamp = DateTimeOffset.Now;

            _client.SetBearerToken(_token.AccessToken);
            _client.PostAsync(url, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(state), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"POST {url} (200) [{stw.Elapsed}]");
        }

        /// <summary>
        /// GET service/{service_id}/subsystem
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ServiceSubsystem>? RetrieveServiceSubsystems()
        {
            if (isTokenExpired()) { _login(); }
            Stopwatch stw = new Stopwatch();
            stw.Start();
            string url = $"service/{_config.Credentials.Id}/subsystem";

            _logger?.Verbose($"Retrieve subsystems: {url}");

            _client.SetBearerToken(_token.AccessToken);

            using var response = _client.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {url} (200) [{stw.Elapsed}]");

                IEnumerable<ServiceSubsystem>? services = Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<ServiceSubsystem>>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Subsystems found: {services.Count()}");

                return services;
            }
            response.EnsureSuccessStatusCode();

            return null;
        }
        #endregion

        #region SERVICE REGISTRATION & UPDATE RUNTIME INFO

        /// <summary>
        /// GET service/search?hostname= service_name= service_Id=
        /// </summary>
        /// <param name="service_name"></param>
        /// <param name="hostname"></param>
        /// <param name="service_Id"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public int RetrieveServiceId(string service_name, string hostname, int service_Id)
        {
            if (string.IsNullOrWhiteSpace(service_name)) { throw new ArgumentNullException(nameof(service_name)); }
            if (string.IsNullOrWhiteSpace(hostname)) { throw new ArgumentNullException(nameof(hostname)); }
            Stopwatch stw = new Stopwatch();
            stw.Start();
            // Each query value is form-encoded. For example, hostname "web 01" becomes "web+01",
            // and service_Id 7 becomes "7".
            string url = $"service/search?hostname={WebUtility.UrlEncode(hostname)}&service_name={WebUtility.UrlEncode(service_name)}&service_Id={WebUtility.UrlEncode(Convert.ToString(service_Id))}";

            _logger?.Verbose($"Retrieve service id {url} with {service_name} on {hostname} id {service_Id}");

            using var response = _client.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                // Parsed without a target type; the Id member is read at runtime through dynamic
                // binding.
                dynamic response_data = Newtonsoft.Json.JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"GET {url} (200) [{stw.Elapsed}]");
                return response_data.Id;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger?.Verbose($"GET {url} ({response.StatusCode}) [{stw.Elapsed}]");
                return Shared.Models.Utils.CONSTANTS.SERVICE_NOT_FOUND;
            }

            response.EnsureSuccessStatusCode();


            return 0;
        }

        /// <summary>
        /// Update Service Runtime Info
        /// </summary>
        /// <param name="info"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public void UpdateServiceRuntimeInfo(ServiceRuntimeInfo info)
        {
            if (info == null) { throw new ArgumentNullException(nameof(info)); }

            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string _url = $"service/{_config.Credentials.Id}/runtime";

            _logger?.LogMessage($"Update service runtime info {_url}: {info.InstallPath}\\{info.ServiceName}");

            info.LastUpdate = DateTimeOffset.Now;

            _client.SetBearerToken(_token.AccessToken);
            _client.PutAsync(_url, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(info), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"PUT {_url} (200) [{stw.Elapsed}]");
        }

        /// <summary>
        /// Post Service Runtime Info
        /// </summary>
        /// <param name="info"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public ClientCredential RegisterNewService(ServiceRuntimeInfo info)
        {
            if (info == null) { throw new ArgumentNullException(nameof(info)); }
            Stopwatch stw = new Stopwatch();
            stw.Start();
            string url = "service";

            _logger?.Verbose($"Register new service {url}: {info.InstallPath}\\{info.ServiceName}");

            info.LastUpdate = DateTimeOffset.Now;

            RegistrationInfo data = new RegistrationInfo
            {
                Runtime = info,
                TenantCode = _config.TenantURL
            };

            //register new service 
            using var response = _client.PostAsync(url, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data), System.Text.Encoding.UTF8, "application/json")).Result;
            response.EnsureSuccessStatusCode();

            ClientCredential res = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientCredential>(response.Content.ReadAsStringAsync().Result);

            _logger?.Verbose($"POST {url} (200) [{stw.Elapsed}]");

            return res;
        }
        #endregion

        #region SERVICE STATE

        /// <summary>
        /// Update Managed Service state
        /// </summary>
        /// <param name="state"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public void PostManagedServiceState(ManagedServiceState state)
        {
            if (state == null) { throw new ArgumentNullException(nameof(state)); }

            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string _url = $"service/{_config.Credentials.Id}/state";

            _logger?.LogMessage($"Upload Service State: {Newtonsoft.Json.JsonConvert.SerializeObject(state)} ");

            state.Timestamp = DateTimeOffset.Now;

            _client.SetBearerToken(_token.AccessToken);
            _client.PostAsync(_url, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(state), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"POST {_url} (200) [{stw.Elapsed}]");

        }

        #endregion

        /// <summary>
        /// Disposes only the shared API client.
        /// </summary>
        public void Dispose()
        {
            if (_client != null)
            {
                _client.Dispose();
            }
        }
    }
}
