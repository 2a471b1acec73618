/*
 * Lets the tray monitor read and change defaults held by a print service reached over HTTP on
 * 127.0.0.1. Menu titles reach SetMenuAction, which either opens the configured PDF folder in
 * Explorer or shows the directory-selection form. That form then calls SetDefaultPdfDirectory,
 * which validates the path locally and posts it through SetSpsDefaultConfig. Each request method
 * resolves the service port once through APSStatus, caches it in the port field and checks that
 * the service is running before sending. Every request blocks on its result.
 */
using RenvaVik.Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using APSClientMonitor.Forms;
using APSClientMonitor.Interfaces;

namespace APSClientMonitor.ClientMonitorImplementation
{
    class ConfigManagement : IConfigManagement
    {
        /// <summary>
        /// Static, so every instance shares it. It is set before the selection form is shown, and
        /// while it stays true ChangeDefaultPDFDirectory opens no second form; this class sets it
        /// but never clears it.
        /// </summary>
        public static bool defaultDirSel_form_launched;
        /// <summary>
        /// Owner window for the message boxes this class shows; when it is left null,
        /// MessageBox.Show has no owner.
        /// </summary>
        public Form Parent { get; set; }
        private APSStatus apsStatusObj = null;
        /// <summary>
        /// Holds the service port as text. The string "false" marks it as not yet looked up; each
        /// request method replaces it with APSStatus.GetApsPort() on first use, and later calls
        /// reuse the cached value.
        /// </summary>
        private string port = "false";

        /// <summary>
        /// Every read runs a fresh blocking HTTP request, so it can take up to the 15-second
        /// timeout and returns null when the service is unreachable.
        /// </summary>
        public string defaultPDFDirPath
        {
            get
            {
                return GetDefaultPdfDirectoryPath();
            }
        }

        /// <summary>
        /// Same cost as defaultPDFDirPath: each read asks the service again.
        /// </summary>
        public string defaultPrinter
        {
            get
            {
                return GetDefaultprinter();
            }
        }

        public ConfigManagement()
        {
           
            apsStatusObj = new APSStatus();
            port = "false";

        }
        
        /// <summary>
        /// Dispatches on the exact menu text; any other title, including one that differs only in
        /// case or spacing, does nothing.
        /// </summary>
        public void SetMenuAction(string menuTitle)
        {
            switch (menuTitle)
            {
                case "Open Default PDF Directory":
                    OpenDefaultPdfDirectory();        
                    break;
                case "Change Default PDF Directory":
                    ChangeDefaultPDFDirectory();               
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// The form is constructed on every call, but it is positioned and shown only when no
        /// selection form is flagged as open.
        /// </summary>
        private void ChangeDefaultPDFDirectory()
        {
            Form defaultDirectorySelectionObj = new DefaultDirectorySelection();
            if (!defaultDirSel_form_launched)
            {
                defaultDirSel_form_launched = true;
                LaunchForm(defaultDirectorySelectionObj);

            }
        }
        
        /// <summary>
        /// Checks run in order: blank path, then whether the folder exists on this machine, then
        /// the service's own verdict. Each failure writes a brown warning to warningLabel and
        /// returns focus to the textbox so the user can retry; only success shows a confirmation
        /// and closes formobj.
        /// </summary>
        public void SetDefaultPdfDirectory(string folderPath, Form formobj, Label warningLabel, TextBox foldertextbox)
        {
            string message = "";
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                message = "PDF directory can not be empty.Please provide a valid directory.";
                warningLabel.ForeColor = System.Drawing.Color.Brown;
                warningLabel.Text = message;
                foldertextbox.Focus();
                return;
            }

            if (!System.IO.Directory.Exists(folderPath))
            {
                message = "PDF directory is unavailable.Please provide a valid directory.";
                warningLabel.ForeColor = System.Drawing.Color.Brown;
                warningLabel.Text = message;
                foldertextbox.Focus();
                return;
            }
            KeyValuePair<string, string> kvpobj = new KeyValuePair<string, string>("Default_PDF_Directory", folderPath);
            Response<string> responseObj = SetSpsDefaultConfig(kvpobj);
            if (responseObj.isSuccessfull)
            {
                message = "PDF directory saved successfully.";
                MessageBox.Show(Parent, message, "ATLAS Print Service", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                formobj.Close();
                return;
            }
            else
            {
                // For error code SP_ERR_012 the service's statusMessage is shown as it is; any
                // other failure, including an unreachable service, gets the generic text below.
                if (responseObj.errorDetail!=null && responseObj.errorDetail.errorCode.ToUpper() == "SP_ERR_012")
                {               
                    warningLabel.ForeColor = System.Drawing.Color.Brown;
                    warningLabel.Text = responseObj.statusMessage;
                    foldertextbox.Focus();
                    return;
                }
                message = "Failed to save PDF directory.";
                warningLabel.ForeColor = System.Drawing.Color.Brown;
                warningLabel.Text = message;
                foldertextbox.Focus();
                return;
            }
        }

        #region private methods
        /// <summary>
        /// Places the form at the bottom-right corner of the primary screen's working area.
        /// Example: a 1920x1040 working area and a 400x300 form give a location of (1520, 740).
        /// </summary>
        private void LaunchForm(Form formObj)
        {
            formObj.StartPosition = FormStartPosition.Manual;
            formObj.Location = new System.Drawing.Point(Screen.PrimaryScreen.WorkingArea.Width - formObj.Width, Screen.PrimaryScreen.WorkingArea.Height - formObj.Height);
            formObj.Show();
        }        
        /// <summary>
        /// Maps the three outcomes of GetDefaultPdfDirectoryPath to actions. Null means the service
        /// gave no answer, and a blank string means nothing is configured. Any other path is opened
        /// in Explorer only if ValidateFolder finds it.
        /// </summary>
        private void OpenDefaultPdfDirectory()
        {
            string defaultPDFDirPath = GetDefaultPdfDirectoryPath();
            if (defaultPDFDirPath==null)
            {
                var message = "ATLAS Print Service is not running/responding.\nPlease restart the service to open the default PDF directory.";
                var title = "ATLAS Print Service Error";
                MessageBox.Show(Parent, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (defaultPDFDirPath.Trim().Length == 0)
            {
                var message = "Default PDF directory is not configured.\nPlease configure the default PDF directory using the \"Change Default PDF Directory\" option.";
                var title = "ATLAS Print Service Error";
                MessageBox.Show(Parent, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                if (!ValidateFolder(defaultPDFDirPath))
                {
                    var message = defaultPDFDirPath+ "\nDefault PDF directory is currently unavailable or inaccessible.\nPlease change the default PDF directory using the \"Change Default PDF Directory\" option.";
                    var title = "ATLAS Print Service Error";
                    MessageBox.Show(Parent, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    Process.Start("explorer.exe", defaultPDFDirPath);
                }
                
                
            }
        }

        /// <summary>
        /// Returns null when the service check or the request fails. An error status or missing
        /// key yields an empty string, which callers treat as "not configured".
        /// </summary>
        private string GetDefaultPdfDirectoryPath()
        {
            string defaultPDFDirPath = "";
            try
            {
                if (port == "false") { port = apsStatusObj.GetApsPort(); }
                if (apsStatusObj.checkPrintService())
                {

                    using (var httpClient = new HttpClient())
                    {
                        // The service is reached only on loopback. If GetApsPort returned text
                        // that is not a port number, the Uri constructor throws and the catch
                        // below returns null.
                        httpClient.BaseAddress = new Uri("http://" + "127.0.0.1" + ":" + port + "/");
                        httpClient.Timeout = new TimeSpan(0, 0, 15);
                        
                        var endpoint = "api/services/getspsdefaults";
                        
                      
                        // .Result blocks the calling thread until the response arrives or the
                        // 15-second timeout throws.
                        HttpResponseMessage response =  httpClient.GetAsync(endpoint).Result;                     

                        if (response.IsSuccessStatusCode)
                        {
                            
                            Response<List<KeyValuePair<string, string>>> pdfDirReqObj =  JsonConvert.DeserializeObject<Response<List<KeyValuePair<string, string>>>>(response.Content.ReadAsStringAsync().Result);
                            // A success status with no list or an empty list leaves the result as
                            // the empty string.
                            if (pdfDirReqObj.responseData!=null && pdfDirReqObj.responseData.Count>0)
                            {
                                // FirstOrDefault on a KeyValuePair list gives a default pair when
                                // the key is absent, whose null Value means not configured.
                                defaultPDFDirPath = pdfDirReqObj.responseData.FirstOrDefault(x=>x.Key=="Default_PDF_Directory").Value ?? "";
                            }                            
                        }

                    }


                }

                else
                {                                        
                    return null;
                }
               

            }
            catch (Exception ex)
            {
                // A timeout, a refused connection or an unreadable answer is no answer.
                return null;
            }


            return defaultPDFDirPath;
        }

        /// <summary>
        /// Mirrors GetDefaultPdfDirectoryPath with the DefaultPrinter key, except that an exception
        /// here is swallowed and yields the empty string instead of null; only a stopped service
        /// yields null.
        /// </summary>
        private string GetDefaultprinter()
        {
            string defaultPrinter = "";
            try
            {
                if (port == "false")
                {
                    port = apsStatusObj.GetApsPort();
                }
                if (apsStatusObj.checkPrintService())
                {
                    
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri("http://" + "127.0.0.1" + ":" + port + "/");
                        httpClient.Timeout = new TimeSpan(0, 0, 15);
                        var endpoint = "api/services/getspsdefaults";

                        HttpResponseMessage response = httpClient.GetAsync(endpoint).Result;
                        if (response.IsSuccessStatusCode)
                        {                                                  
                            Response<List<KeyValuePair<string, string>>> defaultConfigs = JsonConvert.DeserializeObject<Response<List<KeyValuePair<string, string>>>>(response.Content.ReadAsStringAsync().Result);
                            if (defaultConfigs.responseData != null && defaultConfigs.responseData.Count > 0)
                            {
                                defaultPrinter = defaultConfigs.responseData.FirstOrDefault(x => x.Key == "DefaultPrinter").Value ?? "";
                            }                       
                        }
                    }

                }

                else
                {
                    return null;
                }


            }
            catch (Exception ex)
            {
            }


            return defaultPrinter;
        }       
        
        /// <summary>
        /// Environment variables are expanded first, so a stored value such as %USERPROFILE%\PDFs
        /// is checked as the real path. The result is true only when the expanded path is non-empty
        /// and the directory exists.
        /// </summary>
        private bool ValidateFolder(string dirpath)
        { 
            dirpath = Environment.ExpandEnvironmentVariables(dirpath);
            if (!(String.IsNullOrEmpty(dirpath) || !Directory.Exists(dirpath)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Posts the pair as JSON to api/Services/ChangeSPSDefault. A stopped service, a thrown
        /// exception or a non-success status returns the freshly constructed Response object; only
        /// a success status returns the body deserialized from the service.
        /// </summary>
        public Response<string> SetSpsDefaultConfig(KeyValuePair<string, string> config)
        {
            Response<string> responseObject = new Response<string>();
            
                try
                {
                    if (port == "false")
                    {
                        port = apsStatusObj.GetApsPort();
                    }
                    if ( apsStatusObj.checkPrintService())
                    {
                        using (var httpClient = new HttpClient())
                        {
                            httpClient.BaseAddress = new Uri("http://" + "127.0.0.1" + ":" + port + "/");

                            // No Timeout is set on this client, so it keeps HttpClient's default
                            // rather than the 15 seconds used by the reads.
                            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                            // Json.NET writes the KeyValuePair as an object with Key and Value
                            // properties, for example
                            // {"Key":"Default_PDF_Directory","Value":"D:\\PDF"}.
                            StringContent content = new StringContent(JsonConvert.SerializeObject(config), System.Text.Encoding.UTF8, "application/json");

                            HttpResponseMessage response = httpClient.PostAsync("api/Services/ChangeSPSDefault", content).Result;
                             
                            if (response.IsSuccessStatusCode)
                            {                               
                                    responseObject = JsonConvert.DeserializeObject<Response<string>>(response.Content.ReadAsStringAsync().Result);
                            }
                        }

                    }

                }
                catch (Exception ex)
                {
                   
                }
            
            return responseObject;
        }

        #endregion private methods

    }
}
