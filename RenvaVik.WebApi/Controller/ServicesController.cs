/*
 * Web API controller for reading and changing the service's appSettings values, called SPS
 * defaults here. Reading is left to IServicesRequestParser. A change is written into the running
 * executable's configuration file and the appSettings section is then reloaded, so code that reads
 * ConfigurationManager.AppSettings sees the new value on its next request; PrintController's queue
 * switch is one such reader. ChangeSPSDefault reports every failure as its own 500 response
 * instead of letting it reach the global exception handler.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Web.Http;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.Enums;
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Models;
using RenvaVik.WebApi.Util;

namespace RenvaVik.WebApi.Controller
{
    public class ServicesController : ApiController, IServicesController
    {
        private IServicesRequestParser _requestParser;
        private ILogger _logger;

        [ExcludeFromCodeCoverage]
        public ServicesController(ILogger logger, IServicesRequestParser requestParser, IExceptionHandler exceptionHandler)
        {
            this._logger = logger;
            this._requestParser = requestParser;

            // Same one-time registration of the global exception handler as in PrintController.
            if (RenvaVikExceptionHandler._exceptionHandler == null) RenvaVikExceptionHandler._exceptionHandler = exceptionHandler;
        }

        [HttpGet]
        public Response<List<KeyValuePair<string, string>>> GetSPSDefaults()
        {
            _logger.Verbose("Status request Recieved..");
            Response<List<KeyValuePair<string, string>>> _response = _requestParser.GetConfigs();            
            _logger.LogMessage("Status request returned..", LogCategory.Information);

            return _response;
        }


        [HttpPost]
        public Response<string> ChangeSPSDefault([FromBody]KeyValuePair<string, string> SPSDefaultValue)
        {
            Response<string> _response = new Response<string>();
            ErrorData _errorDetails = new ErrorData();

            _logger.Verbose("SPS Default value change request Recieved..");
            try
            {
                // A blank or whitespace key is rejected before the configuration file is opened.
                if (string.IsNullOrWhiteSpace(SPSDefaultValue.Key) == true)
                {
                    _logger.LogMessage("No valid SPS Default name/value combination passed as Parameter", LogCategory.Information);
                    _response.statusMessage = "No valid SPS Default name/value combination passed as Parameter";
                    _response.isSuccessfull = false;
                    _response.StatusCode = 500;
                }
                else
                {
                    // Only the DEFAULT_PDF_DIRECTORY key, matched after trimming and ignoring
                    // case, has its value checked. For " default_pdf_directory " the folder must
                    // be writable; values for every other key are stored without a check.
                    if ((SPSDefaultValue.Key.Trim().ToUpper() == "DEFAULT_PDF_DIRECTORY") && (_requestParser.HasWriteAccessToFolder(SPSDefaultValue.Value) == false))
                    {
                        _logger.LogMessage("PDF directory does not have permission to save a file. ", LogCategory.Information);
                        _response.statusMessage = "PDF directory does not have permission to save a file.Please provide a valid directory.";
                        _response.isSuccessfull = false;
                        _response.StatusCode = 500;
                        _errorDetails.errorCode = "SP_ERR_012";
                        _errorDetails.errorMessage = "PDF directory does not have permission to save a file.";
                        _response.errorDetail = _errorDetails;
                    }
                    else
                    {
                        var _configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        var setting = _configFile.AppSettings.Settings[SPSDefaultValue.Key.Trim()];
                        // Only existing settings can be changed; an unknown key raises
                        // ArgumentException, and the catch below turns it into a 500 response.
                        if (setting == null)
                            throw new ArgumentException("No SPS Default named " + SPSDefaultValue.Key.Trim());
                        setting.Value = SPSDefaultValue.Value;
                        _configFile.Save(ConfigurationSaveMode.Modified);

                        // Without this refresh, ConfigurationManager would keep serving its cached
                        // values and the saved change would not be seen.
                        ConfigurationManager.RefreshSection("appSettings");

                        _response.isSuccessfull = true;
                        _response.StatusCode = 200;
                        _response.statusMessage = "SPS Default value for " + SPSDefaultValue.Key.Trim() + " is now set to: " + SPSDefaultValue.Value;

                        _logger.LogMessage("SPS Default value for " + SPSDefaultValue.Key.Trim() + " is now set to: " + SPSDefaultValue.Value, LogCategory.Information);
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error("Error occured while changing SPS Default value." + ex.Message);
                _logger.Error(ex.StackTrace);
                _response.statusMessage = "Error occured while changing SPS Default value." + ex.Message;
                _response.isSuccessfull = false;
                _response.StatusCode = 500;
            }

            return _response;
        }
    }
}
