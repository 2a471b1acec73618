/*
 * Runs the silent-print listener as a managed subsystem. PrepareAsync validates its inputs, parses
 * the server-sent settings, builds the loopback endpoint from the configured port and then waits
 * ten seconds. ExecuteAsync optionally starts the print queue, starts the web API on that endpoint
 * and sends heartbeats until cancelled. PrepareAsync must run first, because ExecuteAsync uses the
 * settings, endpoint, heartbeat service and logger it stores.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brividor.Management.Client.Core.Service;
using Brividor.Management.Client.Core.Subsystem;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using Brividor.Management.Shared.Models.ManagedService;

using RenvaVik.Parser.RequestParsers;
using RenvaVik.Parser.PrintQueue;
using RenvaVik.Pdf.PdfConverter;
using RenvaVik.Print.PrintDocument;
using RenvaVik.WebApi;
using RenvaVik.Common.Resources;
using Brividor.Management.Shared.Models.Settings;
using Newtonsoft.Json;
using RenvaVik.WebApi.Unity;
using Unity;
using RenvaVik.DAL;
using RenvaVik.Common.Interfaces;


namespace RenvaVik.Service.SubSystemImplementation
{
    class SilentPrintSubSystem : ISubsystemImplementationAsync
    {
        private IDisposable _server;
        private HeartbeatService _heartbeat;
        ServiceSubsystem _subsystem;
        private ILogger _logger;

        private IPrintQueueDBSvc printQueueDBSvc;
        private IExceptionHandler exceptionHandler;

        ClientConfiguration _config;
        SilentPrintClientSettings _SilentPrintConfig;
        public async Task PrepareAsync(InstrumentationHost instrumentation, ClientConfiguration config,
            ServiceSubsystem subsystem, CancellationToken token, ILogger logger)
        {
            if (instrumentation == null)
                throw new ArgumentNullException("instrumentation");

            if (subsystem == null)
                throw new ArgumentNullException("subsystem");

            if (config == null)
                throw new ArgumentNullException("config");

            // Only the listener type is accepted, which is the type for which ServiceHost creates
            // this class.
            if (subsystem.Type != Brividor.Management.Shared.Models.ManagedService.SUBSYSTEM_TYPE.ATLASPRINTSERVICE_LISTENER)
                throw new ArgumentException("Invalid Subsystem type");

            _logger = logger;
            _config = config;
            _subsystem = subsystem;

            _SilentPrintConfig = JsonConvert.DeserializeObject<SilentPrintClientSettings>(_subsystem.SettingsJson); 
            _logger.LogMessage(string.Format("AtlasPrintService Listener Config from server :{0}", _subsystem.SettingsJson), LogCategory.Information);
            // For example, ListenerPort 8080 gives the _listenerURL loopback prefix followed by
            // 8080 and a slash, so the API listens only on the local loopback address.
            _listenerEndPoint = _listenerURL + Helper.ApplicationConfiguration.ListenerPort + "/";
            _logger.LogMessage(string.Format("Listener End point :{0}", _listenerEndPoint), LogCategory.Information);

            _heartbeat = new HeartbeatService(_config, subsystem, _logger);

            // The ten-second pause honours the token, so cancellation during it ends preparation
            // with a TaskCanceledException.
            await Task.Delay(10*1000, token);
        }

        public async Task ExecuteAsync(CancellationToken token)
        {
            //Start Print Queue************************

            if (System.Configuration.ConfigurationManager.AppSettings["ENABLE_PRINT_QUEUE"].ToUpper() == "TRUE")
            {
                StartPrintQueue(token);
            }

            _server = InitializeApi.StartApi(this._listenerEndPoint, this._logger);
            _logger.LogMessage(string.Format("Print Listener Ready at :{0}", this._listenerEndPoint), LogCategory.Information);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Failures are logged and ignored, so one failed send does not end the loop.
                    this._heartbeat.SendHeartBeat(SUBSYSTEM_STATE.RUNNING, "Silent Print Subsystem running at " + this._listenerEndPoint);
                }
                catch (Exception)
                {
                    _logger.Warning(string.Format("{0} heart beat failed and error ignored", _subsystem.DisplayName));
                }

                // Cancellation during this delay throws TaskCanceledException out of ExecuteAsync
                // instead of reaching the check below.
                await Task.Delay(_SilentPrintConfig.HeartBeatInterval, token);
                if (token.IsCancellationRequested)
                {
                    _logger.Warning(String.Format("Calcellation Trigger : SubSystem {0} exit.", _subsystem.DisplayName));
                    _server?.Dispose();
                    _heartbeat.SendHeartBeat(SUBSYSTEM_STATE.RUNNING, "About to dispose the listner...");
                    break;
                }
            }
        }

        public void Dispose()
        {
            // The null-conditional makes disposal before ExecuteAsync started the server a no-op.
            // The cancellation path may already have disposed the server.
            _server?.Dispose();
        }

        private string _listenerURL = @"http://127.0.0.1:";
        private string _listenerEndPoint = @"";

        /// <summary>
        /// Builds the parser from PDF conversion, PDF printing and raw printing components. It
        /// resolves the database and exception services from a Unity container and hands them to
        /// the queue along with the token.
        /// </summary>
        private void StartPrintQueue(CancellationToken token)
        {
            PrintRequestParser printParser = new PrintRequestParser(
                    new PdfConversion(RenvaVikResources.AbcPdfLicense, _logger),
                    new PrintPdf(_logger), _logger, new RawPrint());
            UnityResolver diResolver = new UnityResolver(new UnityContainerBinding().CreateClassBindings(_logger));

            printQueueDBSvc = (IPrintQueueDBSvc)diResolver.GetService(typeof(IPrintQueueDBSvc));
            exceptionHandler = (IExceptionHandler)diResolver.GetService(typeof(IExceptionHandler));
            PrintQueue printQueue = new PrintQueue(this._logger, printParser, printQueueDBSvc, exceptionHandler);

            printQueue.ProcessingQueue(token);

        }
    }
}
