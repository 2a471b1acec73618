/*
 * Queries server-inventory data from {url}/api/v1/: a product instance by host and cache name,
 * folder-monitoring definitions for a host and environment, all alert agents, and the services of
 * a product instance. The constructor rejects blank arguments, builds one shared HttpClient with
 * the default timeout and logs in right away with scopes "api" and "api.server", so a failed login
 * escapes the constructor. Each query renews the token when it is within 100 seconds of expiry,
 * sets it as the bearer header, blocks on a GET, and on success deserializes the JSON body. Any
 * failure status throws from EnsureSuccessStatusCode.
 */
using Brividor.Management.Shared.Models.Alerting;
using Brividor.Management.Shared.Models.Monitoring;
using Brividor.Management.Shared.Models.Product;
using Brividor.Management.Shared.Models.Servers;
using Brividor.Management.Shared.Models.Utils;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using IdentityModel.Client;

namespace Brividor.Management.ClientSDK.Http
{
    public class ServerInventoryClient : IDisposable
    {
        Shared.Interfaces.ILogger _logger;

        string _url, _authURL, _oauthClientId, _oauthClientSecret;

        HttpClient _client;

        /// <summary>
        /// Set by the constructor's _login; because a failed login throws out of the constructor,
        /// it is non-null for any constructed instance.
        /// </summary>
        TokenResponse _token;
        DateTime _loginTime;

        /// <summary>
        /// Serializes _login calls.
        /// </summary>
        object myLock = new object();
        public ServerInventoryClient(
            string url,
            string auth_url,
            string OAuthClient,
            string OAuthSecret,
            Shared.Interfaces.ILogger? logger = null
            )
        {
            if (string.IsNullOrWhiteSpace(url)) { throw new ArgumentNullException(nameof(url)); }
            if (string.IsNullOrWhiteSpace(auth_url)) { throw new ArgumentNullException(nameof(auth_url)); }
            if (string.IsNullOrWhiteSpace(OAuthClient)) { throw new ArgumentNullException(nameof(OAuthClient)); }
            if (string.IsNullOrWhiteSpace(OAuthSecret)) { throw new ArgumentNullException(nameof(OAuthSecret)); }

            _logger = logger;

            _url = url;
            _authURL = auth_url;
            _oauthClientId = OAuthClient;
            _oauthClientSecret = OAuthSecret;

            _client = new HttpClient()
            {
                BaseAddress = new Uri($"{_url}/api/v1/")
            };
            _client.DefaultRequestHeaders
                .Accept.Add(new MediaTypeWithQualityHeaderValue("application/json")); //ACCEPT header

            _login();
        }



        /// <summary>
        /// Builds client/search/{hostname}/{cache_name} from the two arguments as given and returns
        /// the matching ProductInstance.
        /// </summary>
        public ProductInstance? GetClientByServerAndCacheName(string hostname, string cache_name)
        {
            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string url = $"client/search/{hostname}/{cache_name}";

            _logger?.Verbose($"Retrieve all website monitoring configuration: {url}");
            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {url} (200) [{stw.Elapsed}]");

                var res = JsonConvert.DeserializeObject<ProductInstance>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Client found: {res.Id}");

                return res;
            }
            response.EnsureSuccessStatusCode();

            return null;
        }


        /// <summary>
        /// Returns the folder-monitoring definitions for one host and environment id.
        /// </summary>
        public IEnumerable<CIGFolderMonitoring>? GetFolderMonitoringInformation(string hostname, string env_id)
        {
            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string url = $"monitoring/folder/{hostname}/{env_id}";

            _logger?.Verbose($"Retrieve all website monitoring configuration: {url}");
            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {url} (200) [{stw.Elapsed}]");

                var res = JsonConvert.DeserializeObject<IEnumerable<CIGFolderMonitoring>>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Folder monitoring definition found: {res.Count()}");

                return res;
            }
            response.EnsureSuccessStatusCode();

            return null;
        }

        public IEnumerable<AlertAgent>? GetAllAlertAgent()
        {
            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string url = "AlertAgent";

            _logger?.Verbose($"Retrieve all alert agent: {url}");

            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {url} (200) [{stw.Elapsed}]");

                var res = JsonConvert.DeserializeObject<IEnumerable<AlertAgent>>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Alert Agents found: {res.Count()}");

                return res;
            }
            response.EnsureSuccessStatusCode();


            return null;
        }

        /// <summary>
        /// Reads ClientId and Id from the given instance to build the path.
        /// </summary>
        public IEnumerable<Service>? GetAllSericeByInstance(ProductInstance instance)
        {
            if (isTokenExpired()) { _login(); }

            Stopwatch stw = new Stopwatch();
            stw.Start();
            string url = $"client/{instance.ClientId}/instance/{instance.Id}/service";

            _logger?.Verbose($"Retrieve all services for instance: {url}");

            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(url).Result;
            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {url} (200) [{stw.Elapsed}]");

                var res = JsonConvert.DeserializeObject<IEnumerable<Service>>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Services found: {res.Count()}");

                return res;
            }
            response.EnsureSuccessStatusCode();

            return null;
        }







        /// <summary>
        /// Does not check for a null token; it relies on the constructor having logged in. Example:
        /// ExpiresIn 3600 counts as expired after 3500 seconds.
        /// </summary>
        bool isTokenExpired()
        {
            if ((DateTime.Now - _loginTime).TotalSeconds > _token.ExpiresIn - 100)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same token request as the managed-service client, but with scope "api.server" instead of
        /// "api.service", and a new HttpClient for each login.
        /// </summary>
        void _login()
        {
            lock (myLock)
            {

                TokenClient client = new TokenClient(new HttpClient(), new TokenClientOptions {
                   Address = $"{_authURL}/connect/token",
                   ClientId = _oauthClientId,
                   ClientSecret = _oauthClientSecret });

                _token = client.RequestClientCredentialsTokenAsync("api api.server").Result.ThrowIfError();

                _loginTime = DateTime.Now;
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
