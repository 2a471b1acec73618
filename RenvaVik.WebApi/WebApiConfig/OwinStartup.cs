/*
 * OWIN startup that configures the self-hosted Web API once at start: CORS for any origin, header
 * and method, the Unity dependency resolver, the global exception handler and routing. Its static
 * logger must be set before WebApp.Start, as InitializeApi does, because Configuration calls the
 * logger directly.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Net.Http;
using RenvaVik.WebApi.Util;
using RenvaVik.WebApi.Unity;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using Unity;
using Owin;

namespace RenvaVik.WebApi.WebApiConfig
{
    public class OwinStartup
    {
        public static ILogger _logger;
        private IUnityContainer _container;
        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();

            //setup cors to enable requests from any host.
            var corsAttr = new System.Web.Http.Cors.EnableCorsAttribute("*", "*", "*");
            config.EnableCors(corsAttr);

            //Initialize the Unity container.
            _container = new UnityContainerBinding().CreateClassBindings(_logger);

            config.DependencyResolver = new UnityResolver(_container);

            _logger.LogMessage("Print API Configuring..", LogCategory.Information);

            //Set the global Exception handler
            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionHandler), new RenvaVikExceptionHandler());

            // Conventional route with the action name in the path, so /api/Print/GetPrinters
            // reaches PrintController.GetPrinters.
            config.Routes.MapHttpRoute(
                name: "defaultApiRoute",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new
                {
                    id = RouteParameter.Optional
                }
            );

            config.MapHttpAttributeRoutes();

            appBuilder.UseWebApi(config);
        }
    }
}
