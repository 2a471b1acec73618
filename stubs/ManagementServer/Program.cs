// Stand-in for the Brividor management server and its token endpoint (a server that manages other
// machines is not rebuilt). A console program on 127.0.0.1:<port> serving the routes the client
// SDK calls. It keeps what is posted in memory and in state.json beside it, answers from it, and
// logs each call on its console. The subsystem list comes from subsystems.json, the offered update
// packages from updates.json (each with a "Package" file name beside it), and the server inventory
// (clients, folder monitoring, services of an instance, website monitoring definitions, and the
// OAuth clients allowed to read them) from inventory.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ManagementServer
{
    /// <summary>
    /// Issues bearer tokens at /connect/token, but unlike an OAuth 2.0 token endpoint it never
    /// reads grant_type, so any or no grant type is accepted, and it grants whatever scope the form
    /// names by echoing it back unchecked.
    /// </summary>
    public static class Program
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string StateFile = Path.Combine(Folder, "state.json");
        private static readonly object Lock = new object();
        private static JObject _state;
        private static readonly Dictionary<string, DateTime> Tokens = new Dictionary<string, DateTime>();
        private static readonly List<Tuple<string, Regex, Func<Match, JToken, HttpListenerRequest, object>>> Routes =
            new List<Tuple<string, Regex, Func<Match, JToken, HttpListenerRequest, object>>>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            _state = File.Exists(StateFile) ? JObject.Parse(File.ReadAllText(StateFile)) : new JObject();
            RegisterRoutes();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Management server stand-in listening on http://127.0.0.1:{port}/");
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.Tasks.Task.Run(() => Serve(context));
            }
        }

        private static JArray List(string name)
        {
            if (_state[name] == null)
                _state[name] = new JArray();
            return (JArray)_state[name];
        }

        private static void Save()
        {
            File.WriteAllText(StateFile, _state.ToString());
        }

        private static int NextId(JArray list)
        {
            return list.Count == 0 ? 1 : list.Max(i => (int)i["Id"]) + 1;
        }

        private static void Route(string method, string pattern, Func<Match, JToken, HttpListenerRequest, object> handler)
        {
            Routes.Add(Tuple.Create(method, new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), handler));
        }

        private static JObject Service(Match m)
        {
            return List("services").OfType<JObject>().FirstOrDefault(s => (int)s["Id"] == int.Parse(m.Groups["id"].Value));
        }

        /// <summary>Stores a posted item in the named list, stamped with a new id and its service id.</summary>
        private static object Keep(string list, Match m, JToken body)
        {
            var item = body as JObject ?? new JObject { ["Value"] = body };
            item["Id"] = NextId(List(list));
            if (m.Groups["id"].Success)
                item["ServiceId"] = int.Parse(m.Groups["id"].Value);
            List(list).Add(item);
            return item;
        }

        private static void RegisterRoutes()
        {
            Route("GET", "/api/v1/service/search", (m, body, req) =>
                List("services").OfType<JObject>().FirstOrDefault(s =>
                    (string)s["Runtime"]["Hostname"] == req.QueryString["hostname"] && (string)s["Runtime"]["ServiceName"] == req.QueryString["service_name"])
                is JObject found ? new JObject { ["Id"] = found["Id"] } : null);
            Route("POST", "/api/v1/service", (m, body, req) =>
            {
                var services = List("services");
                int id = NextId(services);
                var credential = new JObject
                {
                    ["Id"] = id,
                    ["OAuthClientId"] = "service-" + id,
                    ["OAuthClientSecret"] = Guid.NewGuid().ToString("N")
                };
                body["Runtime"]["ServiceId"] = id;
                services.Add(new JObject { ["Id"] = id, ["Runtime"] = body["Runtime"], ["TenantCode"] = body["TenantCode"], ["Credential"] = credential });
                return credential;
            });
            Route("PUT", "/api/v1/service/(?<id>\\d+)/runtime", (m, body, req) =>
            {
                Service(m)["Runtime"] = body;
                return body;
            });
            Route("POST", "/api/v1/service/(?<id>\\d+)/state", (m, body, req) => Keep("serviceStates", m, body));
            Route("GET", "/api/v1/service/(?<id>\\d+)/subsystem", (m, body, req) =>
            {
                var subsystems = JArray.Parse(File.ReadAllText(Path.Combine(Folder, "subsystems.json")));
                foreach (var subsystem in subsystems)
                    subsystem["ServiceId"] = int.Parse(m.Groups["id"].Value);
                return subsystems;
            });
            Route("POST", "/api/v1/service/(?<id>\\d+)/subsystem/(?<sid>\\d+)/state", (m, body, req) => Keep("subsystemStates", m, body));
            Route("GET", "/api/v1/service/(?<id>\\d+)/update", (m, body, req) => Updates().FirstOrDefault(u => (bool?)u["IsActive"] != false));
            Route("GET", "/api/v1/service/(?<id>\\d+)/update/(?<uid>\\d+)", (m, body, req) =>
            {
                var update = Updates().FirstOrDefault(u => (string)u["Id"] == m.Groups["uid"].Value);
                if (update != null)
                    update["ServiceId"] = int.Parse(m.Groups["id"].Value);
                return update;
            });
            Route("GET", "/api/v1/service/(?<id>\\d+)/update/(?<uid>\\d+)/download", (m, body, req) =>
            {
                var update = Updates().FirstOrDefault(u => (string)u["Id"] == m.Groups["uid"].Value);
                return update == null ? null : new FileInfo(Path.Combine(Folder, (string)update["Package"]));
            });
            Route("POST", "/api/v1/service/(?<id>\\d+)/update/?", (m, body, req) => Keep("updateResults", m, body));
            Route("POST", "/api/v1/service/(?<id>\\d+)/log", (m, body, req) => Keep("logUploads", m, body));

            // Alerts, alert agents and website monitoring (AlertClient); the website definitions from inventory.json
            Route("POST", "/api/v1/alert", (m, body, req) => Keep("alerts", m, body));
            Route("GET", "/api/v1/alert/active", (m, body, req) => new JArray(List("alerts").Where(a => (int?)a["State"] == 0)));
            Route("GET", "/api/v1/alert/(?<aid>\\d+)", (m, body, req) => Find("alerts", m.Groups["aid"].Value));
            Route("DELETE", "/api/v1/alert/(?<aid>\\d+)", (m, body, req) => RemoveAlerts(a => (string)a["Id"] == m.Groups["aid"].Value));
            Route("DELETE", "/api/v1/alert/(?<type>[^/]+)/(?<source>[^/]+)", (m, body, req) => RemoveAlerts(a =>
                ((string)a["Type"] == m.Groups["type"].Value || AlertTypeName(a) == m.Groups["type"].Value) && (string)a["SourceUniqueId"] == m.Groups["source"].Value));
            Route("POST", "/api/v1/alertagent", (m, body, req) =>
            {
                var agent = (JObject)Keep("alertAgents", m, body);
                var credential = new JObject { ["Id"] = agent["Id"], ["OAuthClientId"] = "agent-" + agent["Id"], ["OAuthClientSecret"] = Guid.NewGuid().ToString("N") };
                List("clients").Add(credential);
                return credential;
            });
            Route("GET", "/api/v1/alertagent", (m, body, req) => List("alertAgents"));
            Route("GET", "/api/v1/alertagent/(?<aid>\\d+)", (m, body, req) => Find("alertAgents", m.Groups["aid"].Value));
            Route("PUT", "/api/v1/alertagent/(?<aid>\\d+)", (m, body, req) =>
            {
                var agent = Find("alertAgents", m.Groups["aid"].Value);
                agent?.Replace(body);
                return agent == null ? null : body;
            });
            Route("GET", "/api/v1/monitoring/website", (m, body, req) => new JArray(Inventory("websites")));
            Route("POST", "/api/v1/monitoring/website/latency", (m, body, req) =>
            {
                foreach (var latency in (JArray)body)
                    Keep("websiteLatency", m, latency);
                return body;
            });

            // Server inventory (ServerInventoryClient), from inventory.json
            Route("GET", "/api/v1/client/search/(?<host>[^/]+)/(?<cache>[^/]+)", (m, body, req) => Inventory("clients").FirstOrDefault(c =>
                (string)c["Hostname"] == m.Groups["host"].Value && (string)c["CacheName"] == m.Groups["cache"].Value));
            Route("GET", "/api/v1/monitoring/folder/(?<host>[^/]+)/(?<env>[^/]+)", (m, body, req) => new JArray(Inventory("folderMonitoring").Where(f =>
                (string)f["Hostname"] == m.Groups["host"].Value && (string)f["EnvID"] == m.Groups["env"].Value)));
            Route("GET", "/api/v1/client/(?<client>\\d+)/instance/(?<instance>\\d+)/service", (m, body, req) => new JArray(Inventory("services").Where(v =>
                (string)v["ClientId"] == m.Groups["client"].Value && (string)v["InstanceId"] == m.Groups["instance"].Value)));
        }

        private static JObject Find(string list, string id)
        {
            return List(list).OfType<JObject>().FirstOrDefault(i => (string)i["Id"] == id);
        }

        private static object RemoveAlerts(Func<JToken, bool> match)
        {
            var removed = new JArray(List("alerts").Where(match).ToList());
            foreach (var alert in List("alerts").Where(match).ToList())
                alert.Remove();
            return removed.Count == 0 ? null : removed;
        }

        private static string AlertTypeName(JToken alert)
        {
            return Enum.GetName(typeof(Brividor.Management.Shared.Models.Alerting.ALERT_TYPE), (int)alert["Type"]);
        }

        private static IEnumerable<JObject> Inventory(string list)
        {
            return (JObject.Parse(File.ReadAllText(Path.Combine(Folder, "inventory.json")))[list] ?? new JArray()).OfType<JObject>();
        }

        private static IEnumerable<JObject> Updates()
        {
            return JArray.Parse(File.ReadAllText(Path.Combine(Folder, "updates.json"))).OfType<JObject>();
        }

        private static object Token(HttpListenerRequest req, string form)
        {
            var fields = form.Split('&').Where(p => p.Contains("=")).ToDictionary(p => WebUtility.UrlDecode(p.Split('=')[0]), p => WebUtility.UrlDecode(p.Split('=')[1]));
            string id = fields.ContainsKey("client_id") ? fields["client_id"] : null, secret = fields.ContainsKey("client_secret") ? fields["client_secret"] : null;
            string auth = req.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Basic "))
            {
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                id = WebUtility.UrlDecode(pair[0]);
                secret = WebUtility.UrlDecode(pair[1]);
            }
            bool known = List("services").Any(s => (string)s["Credential"]["OAuthClientId"] == id && (string)s["Credential"]["OAuthClientSecret"] == secret)
                || List("clients").Concat(Inventory("oauthClients")).Any(c => (string)c["OAuthClientId"] == id && (string)c["OAuthClientSecret"] == secret);
            if (!known)
                return null;
            string token = Guid.NewGuid().ToString("N");
            Tokens[token] = DateTime.Now.AddSeconds(3600);
            return new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = fields.ContainsKey("scope") ? fields["scope"] : "" };
        }

        private static void Serve(HttpListenerContext context)
        {
            var req = context.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            object result = null;
            try
            {
                byte[] raw;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); raw = ms.ToArray(); }
                string text = Encoding.UTF8.GetString(raw);
                lock (Lock)
                {
                    if (req.HttpMethod == "POST" && path == "/connect/token")
                    {
                        result = Token(req, text);
                        // A rejected client always gets 400 with invalid_client, even when it sent
                        // its credentials in a Basic Authorization header, where OAuth 2.0 asks
                        // for 401 with a WWW-Authenticate header.
                        if (result == null) { status = 400; result = new JObject { ["error"] = "invalid_client" }; }
                    }
                    else
                    {
                        var route = Routes.FirstOrDefault(r => r.Item1 == req.HttpMethod && r.Item2.IsMatch(path));
                        string auth = req.Headers["Authorization"];
                        bool open = path == "/api/v1/service/search" || (req.HttpMethod == "POST" && (path == "/api/v1/service" || path.ToLower() == "/api/v1/alertagent"));
                        if (route == null)
                            status = 404;
                        else if (!open && (auth == null || !auth.StartsWith("Bearer ") || !Tokens.TryGetValue(auth.Substring(7), out DateTime expiry) || expiry < DateTime.Now))
                            status = 401;
                        else
                        {
                            JToken body = req.ContentType != null && req.ContentType.StartsWith("application/json") && text.Length > 0
                                ? JToken.Parse(text) : new JValue(Convert.ToBase64String(raw));
                            result = route.Item3(route.Item2.Match(path), body, req);
                            if (result == null) status = 404;
                            Save();
                        }
                    }
                }
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.PathAndQuery} -> {status} {(req.HttpMethod == "GET" ? "" : Shorten(text))}");
                context.Response.StatusCode = status;
                if (result is FileInfo file)
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=" + file.Name);
                    byte[] data = File.ReadAllBytes(file.FullName);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else if (result != null)
                {
                    context.Response.ContentType = "application/json";
                    byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.PathAndQuery} -> 500 {ex.Message}");
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        private static string Shorten(string text)
        {
            return text.Length > 200 ? text.Substring(0, 200) + "..." : text;
        }
    }
}
