/*
 * Wraps a management REST API for an alerting agent: posting, listing, fetching and deleting
 * alerts, reading, updating and registering the agent record, reading website-monitoring
 * definitions, and uploading latency batches. Every call goes through one shared HttpClient whose
 * base address ends in api/v1/, and each call blocks on the async result with .Result. Before each
 * authenticated request, isTokenExpired is checked and _login fetches a fresh client-credentials
 * token if needed; the request then gets that token as its bearer header. Failed HTTP statuses
 * surface as exceptions from EnsureSuccessStatusCode rather than as return values.
 */
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Alerting;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Monitoring;
using IdentityModel.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Brividor.Management.ClientSDK.Http
{
    /// <summary>
    /// Holds one HttpClient for its lifetime; Dispose releases it.
    /// </summary>
    public class AlertClient : IDisposable
    {
        private readonly ILogger _logger = null;
        private readonly AgentConfiguration _config = null;
        private readonly HttpClient _client;
        /// <summary>
        /// Set together by _login and read by isTokenExpired to tell when the token is near its
        /// end; the token's lifetime is measured from _loginTime, not from when the server issued
        /// it.
        /// </summary>
        private TokenResponse _token;
        private DateTime _loginTime;
        public AlertClient(AgentConfiguration config, ILogger logger = null)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            _config = config;
            _logger = logger;
            // The trailing slash keeps the api/v1 segment when relative paths such as "Alert" are
            // resolved against the base address; without it, the relative path would replace v1.
            _client = new HttpClient { BaseAddress = new Uri(_config.ManagementURL + "/api/v1/") };
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Without credentials no token is fetched here, so _token stays null until _login
            // runs.
            if (config.Credentials != null)
            {
                _login();
            }
        }


        #region ALERT BASE FUNCTION
        public void PostAlert(Alert alert)
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));
            if (isTokenExpired())
            {
                _login();
            }
            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = "Alert";
            _logger?.Verbose($"Upload alert {uri}: {alert.Id}-{alert.Message}");
            // The bearer token goes into the client's default headers, so it stays on the shared
            // client for later requests too.
            _client.SetBearerToken(_token.AccessToken);

            // Overwrites the caller's AgentId with this agent's credential id before serializing,
            // so the caller's object is changed.
            alert.AgentId = _config.Credentials.Id;

            // Blocking on .Result means a transport failure arrives wrapped in an
            // AggregateException, while a non-success status throws HttpRequestException from
            // EnsureSuccessStatusCode.
            _client.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(alert), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"POST {uri} (200) [{chrono.Elapsed}]");
        }


        public IEnumerable<Alert> GetAllActiveAlerts()
        {
            if (isTokenExpired())
            {
                _login();
            }
            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = "alert/active";
            _logger?.Verbose($"Retrieve all alerts: {uri}");
            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(uri).Result;

            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {uri} (200) [{chrono.Elapsed}]");
                IEnumerable<Alert> ret = JsonConvert.DeserializeObject<IEnumerable<Alert>>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Alerts found: {ret.Count()}");
                return ret;
            }
            // On a non-success status this throws, so the caller sees an exception instead of a
            // null result.
            response.EnsureSuccessStatusCode();
            return null;
        }
        public Alert GetAlert(int id)
        {
            if (isTokenExpired())
            {
                _login();
            }
            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = $"alert/{id}";
            _logger?.Verbose($"Retrieve alert: {uri}");
            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(uri).Result;

            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {uri} (200) [{chrono.Elapsed}]");
                Alert ret = JsonConvert.DeserializeObject<Alert>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Alert found: {ret.Id}-{ret.Message}");
                return ret;
            }
            // A non-success status, including not found, ends in the exception thrown here.
            response.EnsureSuccessStatusCode();
            return null;
        }


        public void DeleteAlert(Alert alert)
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));
            if (isTokenExpired())
            {
                _login();
            }

            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = $"alert/{alert.Id}";
            _logger?.Verbose($"Delete alert #{alert.Id}: {uri}");
            _client.SetBearerToken(_token.AccessToken);

            _client.DeleteAsync(uri).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"DELETE {uri} (200) [{chrono.Elapsed}]");
        }

        public void DeleteAlertBySourceUniqueId(Alert alert)
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));
            if (isTokenExpired())
            {
                _login();
            }

            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            // The path uses the alert's Type and SourceUniqueId, so Id is not needed to build it
            // and appears only in the log line.
            string uri = $"alert/{alert.Type}/{alert.SourceUniqueId}";
            _logger?.Verbose($"Delete alert #{alert.Id}: {uri}");
            _client.SetBearerToken(_token.AccessToken);
            _client.DeleteAsync(uri).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"DELETE {uri} (200) [{chrono.Elapsed}]");
        }
        #endregion

        #region ALERT AGENT BASE FUNCTION
        public AlertAgent GetAlertAgent()
        {
            if (isTokenExpired())
            {
                _login();
            }
            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            // Always fetches the agent that matches the configured credential id; no id is taken
            // from the caller.
            string uri = $"AlertAgent/{_config.Credentials.Id}";
            _logger?.Verbose($"Retrieve alert agent: {uri}");
            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(uri).Result;

            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {uri} (200) [{chrono.Elapsed}]");
                AlertAgent ret = JsonConvert.DeserializeObject<AlertAgent>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Alert found: {ret.Id}-{ret.Name}");
                return ret;
            }
            response.EnsureSuccessStatusCode();
            return null;
        }

        public void PutAlertAgent(AlertAgent agent)
        {
            if (agent == null)
                throw new ArgumentNullException(nameof(agent));
            if (isTokenExpired())
            {
                _login();
            }

            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = $"AlertAgent/{agent.Id}";
            _logger?.Verbose($"Update alert agent {uri}: {agent.Id}-{agent.Name}");
            _client.SetBearerToken(_token.AccessToken);

            // Stamps the caller's agent with the local time before it is sent, changing the object
            // passed in.
            agent.LastUpdate = DateTimeOffset.Now;

            _client.PutAsync(uri, new StringContent(JsonConvert.SerializeObject(agent), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"PUT {uri} (200) [{chrono.Elapsed}]");
        }

        /// <summary>
        /// Posts the agent and returns the credentials the server sends back in the response body.
        /// </summary>
        public ClientCredential RegisterNewAgent(AlertAgent agent)
        {
            if (agent == null)
                throw new ArgumentNullException(nameof(agent));

            // No expiry check or login happens here, and no bearer token is set, so the request
            // carries whatever Authorization header an earlier call left on the shared client, or
            // none.
            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = "AlertAgent";
            _logger?.Verbose($"Upload alert agent {uri}: {agent.Id}-{agent.Name}");

            agent.LastUpdate = DateTimeOffset.Now;

            var response = _client.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(agent), Encoding.UTF8, "application/json")).Result;
            response.EnsureSuccessStatusCode();
            ClientCredential ret = JsonConvert.DeserializeObject<ClientCredential>(response.Content.ReadAsStringAsync().Result);

            _logger?.Verbose($"POST {uri} (200) [{chrono.Elapsed}]");
            return ret;
        }
        #endregion

        #region WEBSITE MONITORING
        public IEnumerable<WebsiteMonitoring> GetAllWebMonitoringDefinition()
        {
            if (isTokenExpired())
            {
                _login();
            }
            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = "monitoring/website";
            _logger?.Verbose($"Retrieve all website monitoring configuration: {uri}");
            _client.SetBearerToken(_token.AccessToken);

            var response = _client.GetAsync(uri).Result;

            if (response.IsSuccessStatusCode)
            {
                _logger?.Verbose($"GET {uri} (200) [{chrono.Elapsed}]");
                IEnumerable<WebsiteMonitoring> ret = JsonConvert.DeserializeObject<IEnumerable<WebsiteMonitoring>>(response.Content.ReadAsStringAsync().Result);
                _logger?.Verbose($"Website monitoring definition found: {ret.Count()}");
                return ret;
            }
            response.EnsureSuccessStatusCode();
            return null;
        }

        #endregion

        #region BIGDATA
        /// <summary>
        /// Sends the whole batch as one JSON array in a single POST, so a failure rejects all of
        /// it.
        /// </summary>
        public void UploadWebsiteLatency(IEnumerable<WebsiteLatency> latencyBatch)
        {
            if (latencyBatch == null)
                throw new ArgumentNullException(nameof(latencyBatch));
            if (isTokenExpired())
            {
                _login();
            }
            System.Diagnostics.Stopwatch chrono = new System.Diagnostics.Stopwatch();
            chrono.Start();

            string uri = "monitoring/website/latency";
            _logger?.Verbose($"Upload website latency {uri}");
            _client.SetBearerToken(_token.AccessToken);

            _client.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(latencyBatch), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _logger?.Verbose($"POST {uri} (200) [{chrono.Elapsed}]");
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Reports expiry 100 seconds early. For example, with ExpiresIn of 3600, a call made 3501
        /// seconds after login triggers a new login, but a call at 3500 seconds does not. It reads
        /// _token.ExpiresIn, so it depends on _login having run.
        /// </summary>
        private bool isTokenExpired()
        {
            if ((DateTime.Now - _loginTime).TotalSeconds > _token.ExpiresIn - 100)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Guards _login so that two threads refreshing at once request tokens one after another
        /// instead of overlapping writes to _token and _loginTime.
        /// </summary>
        readonly object myLock = new object();
        private void _login()
        {
            lock (myLock)
            {
                // Token requests use their own new HttpClient aimed at the authentication URL,
                // separate from the management client.
                TokenClient tClient = new TokenClient(new HttpClient(), new TokenClientOptions {
                    Address = _config.AuthenticationURL + "/connect/token",
                    ClientId = _config.Credentials.OAuthClientId,
                    ClientSecret = _config.Credentials.OAuthClientSecret });

                // Requests a client-credentials token for the "api" and "api.alert" scopes, then
                // passes the response through ThrowIfError before storing it.
                _token = tClient.RequestClientCredentialsTokenAsync("api api.alert").Result.ThrowIfError();
                // Taken after the token arrives, so the time spent on the request itself is not
                // counted in the token's lifetime.
                _loginTime = DateTime.Now;
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
        #endregion
    }
}
