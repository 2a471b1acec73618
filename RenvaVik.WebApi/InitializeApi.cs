/*
 * Starts the self-hosted OWIN Web API at the given endpoint. It installs the refreshable config
 * system first and hands the logger to OwinStartup's static field before WebApp.Start runs
 * Configuration.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.Owin.Hosting;
using Brividor.Management.Shared.Interfaces;

namespace RenvaVik.WebApi
{
    public static class InitializeApi
    {
        /// <summary>
        /// Starts the Web Api
        /// </summary>
        public static IDisposable StartApi(string apiEndPoint, ILogger logger)
        {
            RenvaVik.Common.Configuration.RefreshableConfigSystem.Install();
            WebApiConfig.OwinStartup._logger = logger;
            return WebApp.Start<WebApiConfig.OwinStartup>(apiEndPoint);
        }
    }
}
