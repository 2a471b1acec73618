/*
 * Web API controller behind the print endpoints: a liveness check, printer listing with and
 * without a name filter, queued or direct printing, raw command printing and a built-in test page.
 * Most actions hand the work to the injected IRequestParser and return its Response with only
 * logging added. Print reads the ENABLE_PRINT_QUEUE setting on every call. When it is on, Print
 * stores the request through IPrintQueueDBSvc; when it is off, Print validates and prints the
 * request at once. Exceptions thrown by any action reach RenvaVikExceptionHandler, which relies on
 * the static handler the constructor registers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.Http;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using Brividor.Management.Shared.Interfaces;
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Models;
using RenvaVik.DAL;
using RenvaVik.WebApi.Util;
using System.Configuration;

namespace RenvaVik.WebApi.Controller
{
    public class PrintController : ApiController, IPrintController
    {
        /// <summary>
        /// Parser that does the printer work; registered per resolve, so each controller gets its
        /// own instance.
        /// </summary>
        private IRequestParser _requestParser;
        private ILogger _logger;
        private IPrintQueueDBSvc _printQueueDBSvc;

        [ExcludeFromCodeCoverage]
        public PrintController(ILogger logger, IRequestParser requestParser, IExceptionHandler exceptionHandler, IPrintQueueDBSvc printQueueDBSvc)
        {
            this._logger = logger;
            this._requestParser = requestParser;
            this._printQueueDBSvc = printQueueDBSvc;

            // The global exception handler has no constructor injection, so the first controller
            // built gives it the container's IExceptionHandler and later instances leave it
            // unchanged.
            if (RenvaVikExceptionHandler._exceptionHandler == null) RenvaVikExceptionHandler._exceptionHandler = exceptionHandler;
        }

        /// <summary>
        /// Simple GET to check if the webapi is running
        /// </summary>
        /// <returns>a successful response</returns>

        [HttpGet]
        public Response<string> IsAlive()
        {
            _logger.Verbose("Status request Recieved..");
            Response<string> _response = new Response<string>();
            _response.isSuccessfull = true;
            _response.StatusCode = 200;

            _logger.Verbose("Response values are set");

            _logger.LogMessage("Status request returned..", Brividor.Management.Shared.Models.Enums.LogCategory.Information);
            return _response;
        }

        /// <summary>
        /// Retrieves the list of installed printers.
        /// </summary>
        /// <returns>the response holding the installed printers</returns>

        [HttpGet]
        public Response<Printers> GetPrinters()
        {
            Response<Printers> _response = null;
            //This Controller method actully triggers the parser method that is witten in the parser module which in turn binds the parameters to method in web service. 
            _logger.Verbose("GetPrinters request Recieved..");
            _response = _requestParser.EnumeratePrinter();

            _logger.LogMessage(string.Format("StatusCode {0} set with message: {1}", _response.StatusCode, _response.statusMessage), Brividor.Management.Shared.Models.Enums.LogCategory.Information);
            return _response;
        }


        /// <summary>
        /// Accepts GET or POST with the filter in the body, and returns the full printer list cut
        /// down to the names that contain the filter, ignoring case.
        /// </summary>
        [HttpGet]
        [HttpPost]
        public Response<Printers> GetFilteredPrinters([FromBody] string FilterString)
        {
            string _prependFilterString = System.Configuration.ConfigurationManager.AppSettings["PREPEND_FILTER_PRINTER_STRING"].ToString();
            string _appendFilterString = System.Configuration.ConfigurationManager.AppSettings["APPEND_FILTER_PRINTER_STRING"].ToString();
            // The configured prefix and suffix are wrapped around the caller's text, so matching
            // uses the combined string; a null body counts as empty here.
            FilterString = _prependFilterString + FilterString + _appendFilterString;
            Response<Printers> _response = null;
            //This Controller method actully triggers the parser method that is witten in the parser module which in turn binds the parameters to method in web service. 
            _logger.Verbose("GetFilteredPrinters request Recieved..");
            _response = _requestParser.EnumeratePrinter();

            _logger.LogMessage(string.Format("StatusCode {0} set with message: {1}", _response.StatusCode, _response.statusMessage), Brividor.Management.Shared.Models.Enums.LogCategory.Information);
            _logger.LogMessage("Filter String -->  " + FilterString, Brividor.Management.Shared.Models.Enums.LogCategory.Information);

            List<string> _printers = _response.responseData.printers;
            _logger.LogMessage("All printers -->" + String.Join(",", _printers), Brividor.Management.Shared.Models.Enums.LogCategory.Information);

            // Any over the characters of FilterString is true when at least one character exists
            // and the name contains the whole filter, so the lambda parameter has no effect. With
            // empty prefix and suffix settings, a body of "hp" keeps "HP LaserJet" and drops
            // "Canon Pixma". An empty combined filter has no characters, so no printer is kept.
            List<string> _filterList = _printers.Where(s => { return FilterString.Any(w => s.ToLower().Contains(FilterString.ToLower())); }).ToList();

            _logger.LogMessage("Filtered printers -->" + String.Join(",", _filterList), Brividor.Management.Shared.Models.Enums.LogCategory.Information);

            _response.responseData.printers = _filterList;
            return _response;
        }

        /// <summary>
        /// Prints or queues the specified print request.
        /// </summary>
        /// <param name="printConfig">The print request.</param>
        /// <returns>the response of the print or queue request</returns>
        [HttpPost]
        public Response<PrintResponse> Print([FromBody] Request<PrintConfiguration> printConfig)
        {
            var response = new Response<PrintResponse>();

            //Method call from here triggers the Request Parser Print Method. The object parser is resolved in the Unity dependency by Component Locator attribute.
            _logger.Verbose("Print request Recieved..");
            // Read per request, so a value saved through ServicesController applies on the next
            // call; "true" matches in any letter case.
            if (ConfigurationManager.AppSettings["ENABLE_PRINT_QUEUE"].ToUpper() == "TRUE")
            {
                try
                {
                    // The request is stored as JSON together with this call's full absolute URI,
                    // the same value the direct path passes to processPrintRequest.
                    var printRequestQueue = JsonConvert.SerializeObject(new PrintRequestQueue<Request<PrintConfiguration>>()
                    { PrintRequest = printConfig, CallerRootURL = Request.RequestUri.AbsoluteUri });
                    if (_printQueueDBSvc.SavePrintRequest(printRequestQueue).IsSuccess)
                    {

                        response.StatusCode = 200;
                        response.statusMessage = "Queued Successfully";
                        response.isSuccessfull = true;
                    }
                    else
                    {
                        // A failed save is thrown into the catch below, so it is logged and
                        // reported like a serialization or database exception.
                        throw new Exception();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    // The original exception is replaced, so its details appear only in the log;
                    // this one propagates to the global handler, which builds the 500 response.
                    throw new Exception("PrintQueueError");
                }
            }
            else
            {
                // Direct path: the configuration returned by ValidateVirtualPrinter, not the
                // original one, is printed.
                printConfig = _requestParser.ValidateVirtualPrinter(printConfig);
                response = _requestParser.processPrintRequest(printConfig, Request.RequestUri.AbsoluteUri);
            }
            _logger.Verbose(string.Format("StatusCode {0} set with message: {1}", response.StatusCode, response.statusMessage));

            return response;
        }

        /// <summary>
        /// Sends a raw command string to the named printer; only PrinterName and RawCommand are
        /// read, so margins, copies and the other settings have no effect.
        /// </summary>
        [HttpPost]
        public Response<PrintResponse> RawPrintLabel([FromBody] Request<PrintConfiguration> printConfig)
        {
            Response<PrintResponse> _response = null;

            _logger.Verbose("Print request Recieved..");
            _response = _requestParser.processRawPrint(printConfig.RequestData.PrinterName, printConfig.RequestData.RawCommand);

            _logger.LogMessage(string.Format("StatusCode {0} set with message: {1}", _response.StatusCode, _response.statusMessage), Brividor.Management.Shared.Models.Enums.LogCategory.Information);

            return _response;
        }

        /// <summary>
        /// Prints a sample HTML page with fixed settings. The body is "printer;folder": the text
        /// before the first semicolon is the printer name and the text after it is the folder that
        /// holds SamplePrintPageContent.html.
        /// </summary>
        [HttpPost]
        public Response<PrintResponse> PrintTest([FromBody] string printConfigValues)
        {
            Response<PrintResponse> _response = null;
            Request<PrintConfiguration> _printConfig = new Request<PrintConfiguration>();

            _printConfig.RequestData = new PrintConfiguration();
            _printConfig.RequestData.PrinterName = printConfigValues.Split(';')[0];
            _printConfig.RequestData.BottomMargin = 0;
            _printConfig.RequestData.Copies = 1;
            _printConfig.RequestData.DocumentPageScaleType = PageScaleType.NONE;
            _printConfig.RequestData.DocumentPaperSource = "Tray 1";
            _printConfig.RequestData.DocumentPrintRange = PrintRange.ALL;

            _printConfig.RequestData.IsAutoCenter = false;
            _printConfig.RequestData.IsAutoRotate = false;
            _printConfig.RequestData.IsCollate = false;
            _printConfig.RequestData.IsDefaultPrinter = false;
            _printConfig.RequestData.IsLandscape = false;
            _printConfig.RequestData.IsPrintBackGround = false;
            _printConfig.RequestData.IsPrintToFile = false;
            _printConfig.RequestData.LeftMargin = 0;
            _printConfig.RequestData.LWUserID = "ID";
            _printConfig.RequestData.OrderNo = "ORDERID";
            _printConfig.RequestData.PageHeight = 0;
            _printConfig.RequestData.PageWidth = 0;
            // For "Office;C:\Samples" this reads C:\Samples\SamplePrintPageContent.html. A body
            // with no semicolon has no second part, so this line throws and the error ends in the
            // global handler.
            _printConfig.RequestData.printContent = System.IO.File.ReadAllText(printConfigValues.Split(';')[1] + "\\SamplePrintPageContent.html");

            _printConfig.RequestData.RightMargin = 0;
            _printConfig.RequestData.SiteID = "Site";
            _printConfig.RequestData.TopMargin = 0;
            _printConfig.RequestData.AvailableMaxHeight = 793;
            _printConfig.RequestData.DocumentPaperSize = "Letter";

            // ValidateVirtualPrinter is not called here; instead, a printer name equal to
            // PrinterConstants.SPSVirtualPrinter, ignoring case, turns on print-to-file.
            if (_printConfig.RequestData.PrinterName.ToUpper() == PrinterConstants.SPSVirtualPrinter.ToUpper())
            {
                _printConfig.RequestData.IsPrintToFile = true;
            }

            _logger.Verbose("Print request Recieved from test method..");
            _response = _requestParser.processPrintRequest(_printConfig, Request.RequestUri.AbsoluteUri);
            _logger.Verbose(String.Format("StatusCode {0} set with message: {1}", _response.StatusCode, _response.statusMessage));
            return _response;
        }
    }
}
