// Stand-in for OWIN self-hosting (Owin, Microsoft.Owin.Hosting, Microsoft.AspNet.WebApi.Owin and
// Microsoft.AspNet.WebApi.Cors, not served by any registry here): WebApp.Start<T>(url) runs
// T.Configuration on an app builder and serves the url with an HttpListener that hands every
// request to Web API's own System.Web.Http.HttpServer. The CORS pieces add the CORS response
// headers and answer preflight requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

namespace Owin
{
    /// <summary>
    /// Only Properties is declared here; OWIN's Use, Build and New are absent, so a Startup can add
    /// no middleware and serves only what UseWebApi stores.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // Unlike Web API's UseWebApi, which adds a middleware to the OWIN pipeline, this keeps
            // one HttpServer under the "webapi" key, so a later call replaces an earlier one and
            // WebApp.Start throws if it was never called.
            app.Properties["webapi"] = new HttpServer(configuration);
            return app;
        }
    }
}

namespace System.Web.Http.Cors
{
    public class EnableCorsAttribute : Attribute
    {
        /// <summary>
        /// Only this three-argument form exists; exposed headers and credentials support, which Web
        /// API's attribute also offers, are not available.
        /// </summary>
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = origins;
            Headers = headers;
            Methods = methods;
        }

        public string Origins { get; }
        public string Headers { get; }
        public string Methods { get; }

        /// <summary>Answers a preflight request, or adds the CORS headers to a response.</summary>
        internal HttpResponseMessage Apply(HttpRequestMessage request, HttpResponseMessage response)
        {
            string origin = request.Headers.TryGetValues("Origin", out var values) ? values.First() : null;
            if (origin == null || (Origins != "*" && !Origins.Split(',').Select(o => o.Trim()).Contains(origin, StringComparer.OrdinalIgnoreCase)))
                return response;
            if (response == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.OK);
                string method = request.Headers.GetValues("Access-Control-Request-Method").First();
                response.Headers.Add("Access-Control-Allow-Methods", Methods == "*" ? method : Methods);
                if (request.Headers.TryGetValues("Access-Control-Request-Headers", out var headers))
                    response.Headers.Add("Access-Control-Allow-Headers", Headers == "*" ? string.Join(",", headers) : Headers);
            }
            if (!response.Headers.Contains("Access-Control-Allow-Origin"))
                response.Headers.Add("Access-Control-Allow-Origin", Origins == "*" ? "*" : origin);
            return response;
        }

        internal static bool IsPreflight(HttpRequestMessage request)
        {
            return request.Method == HttpMethod.Options && request.Headers.Contains("Origin")
                && request.Headers.Contains("Access-Control-Request-Method");
        }
    }

    internal class CorsMessageHandler : DelegatingHandler
    {
        private readonly EnableCorsAttribute _policy;

        public CorsMessageHandler(EnableCorsAttribute policy)
        {
            _policy = policy;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (EnableCorsAttribute.IsPreflight(request))
                return _policy.Apply(request, null);
            return _policy.Apply(request, await base.SendAsync(request, cancellationToken));
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration, System.Web.Http.Cors.EnableCorsAttribute defaultPolicy)
        {
            // Every request gets this default policy; an [EnableCors] attribute on a controller or
            // action is not read, unlike Web API CORS, where it takes precedence.
            httpConfiguration.MessageHandlers.Add(new System.Web.Http.Cors.CorsMessageHandler(defaultPolicy));
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { builder });
            var host = new ListenerHost(url.Replace("://localhost:", "://+:"), builder);
            host.Start();
            return host;
        }

        private class AppBuilder : global::Owin.IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        private class ListenerHost : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpMessageInvoker _server;

            public ListenerHost(string url, global::Owin.IAppBuilder builder)
            {
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                _server = new HttpMessageInvoker((HttpServer)builder.Properties["webapi"]);
            }

            public void Start()
            {
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await _listener.GetContextAsync(); }
                        catch (Exception) { return; }
                        _ = Task.Run(() => Serve(context));
                    }
                });
            }

            private async Task Serve(HttpListenerContext context)
            {
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                    if (context.Request.HasEntityBody)
                        request.Content = new StreamContent(context.Request.InputStream);
                    foreach (string name in context.Request.Headers.AllKeys)
                    {
                        string[] values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                    }

                    HttpResponseMessage response = await _server.SendAsync(request, CancellationToken.None);

                    context.Response.StatusCode = (int)response.StatusCode;
                    foreach (var header in response.Headers)
                        context.Response.Headers.Add(header.Key, string.Join(",", header.Value));
                    if (response.Content != null)
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync();
                        foreach (var header in response.Content.Headers.Where(h => h.Key != "Content-Length"))
                            context.Response.Headers.Add(header.Key, string.Join(",", header.Value));
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _server.Dispose();
            }
        }
    }
}
