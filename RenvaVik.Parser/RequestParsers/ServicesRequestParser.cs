/*
 * Serves two settings endpoints: GetConfigs reads a fixed pair of appSettings keys freshly from
 * the config file and wraps them in a Response, and HasWriteAccessToFolder tests a directory by
 * creating and deleting a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Brividor.Management.Shared.Interfaces;
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Models;
using RenvaVik.Common.Resources;
using System.IO;
namespace RenvaVik.Parser.RequestParsers
{
    public class ServicesRequestParser : IServicesRequestParser
    {
        ILogger _logger;

        public ServicesRequestParser(ILogger logger)
        {
            _logger = logger;
        }

        public Response<List<KeyValuePair<string, string>>> GetConfigs()
        {
            Response<List<KeyValuePair<string, string>>> response = new Response<List<KeyValuePair<string, string>>>();
            try {
                List<KeyValuePair<string, string>> _configResponse = new List<KeyValuePair<string, string>> {};
                // Re-reads appSettings from disk so edits made while the process runs are
                // returned.
                ConfigurationManager.RefreshSection("appSettings");
                // Only these two keys are exposed; the order here is the order of the returned
                // list.
                List<string> ConfigListItems = new List<string>() { "DefaultPrinter", "Default_PDF_Directory" };
                foreach (string item in ConfigListItems)
                {
                    // A missing key returns null, so ToString throws. The catch below then answers
                    // 500 with null data, and any entries already collected are discarded.
                    KeyValuePair<string, string> ConfigItem = new KeyValuePair<string, string>(item, ConfigurationManager.AppSettings[item].ToString());
                    _configResponse.Add(ConfigItem);
                }
                response.isSuccessfull = true;
                response.responseData = _configResponse;     
                response.StatusCode = 200;
                response.statusMessage = "config List generated successfully";
            } catch(Exception e) {
                response.isSuccessfull = false;
                response.responseData = null;
                response.StatusCode = 500;
                response.statusMessage = "config List generation error";
                _logger.Error(e, "Error occured when retriving config: " + e.Message);
            } 
            // Logged on both the success path and the error path.
            _logger.Verbose("Response values are set");
            return response;
        }
        /// <summary>
        /// Checks that a file can be created in the directory (directory ACLs cannot be read under
        /// Mono). Only UnauthorizedAccessException maps to false; other errors, such as a missing
        /// folder, still throw.
        /// </summary>
        public bool HasWriteAccessToFolder(string folderPath)
        {
            try
            {
                // A random file name avoids clashing with existing files, and DeleteOnClose
                // removes the probe file when the empty using block disposes the stream, so a
                // successful check leaves nothing behind.
                using (File.Create(Path.Combine(Path.GetFullPath(folderPath), Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
            
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
