/*
 * Prints a PDF supplied as bytes, or saves it as a file, according to a PrintConfiguration, and
 * lists and checks the printers a job may go to. PrintPDFDocument loads the bytes into a printer
 * object and into a separate document. MapPrintConfig turns the configuration into PrinterSettings
 * and printer options, and asyncPrintPDFDocument then runs CallToPrinter, either on the calling
 * thread or through BeginInvoke with a bounded wait. The result comes back as text in printOutput,
 * which the print event handlers also write, together with the isPrintError flag.
 * AvailablePrinters merges registry-held network connections with installed printers,
 * ValidateNetworkPrinter may ping non-local printers, and app settings are re-read on every
 * access.
 */
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Models;
using RenvaVik.Common.Resources;
using Gnostice.PDFOne;
using Gnostice.PDFOne.PDFPrinter;
using System.Diagnostics.CodeAnalysis;
using Brividor.Management.Shared.Interfaces;

using System.Collections.Generic;
using System.Configuration;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Principal;

namespace RenvaVik.Print.PrintDocument
{
    /// <summary>
    /// Keeps per-call state in fields rather than locals. MapPrintConfig fills printersettings and
    /// fileName, CallToPrinter sets printID, and the worker and event handlers write printOutput
    /// and isPrintError, which PrintPDFDocument reads after the worker ends. Only the constructor
    /// creates PDFPrinter1, and asyncPrintPDFDocument disposes it, so one instance serves one print
    /// call.
    /// </summary>
    public class PrintPdf : IPrintPdf, IDisposable
    {
        #region globalVariables
        private PrinterSettings printersettings;
        PDFPrinter PDFPrinter1;
        /// <summary>
        /// Holds the text of whichever step wrote last: the page handler writes a progress line,
        /// the error handlers write an error message, and CallToPrinter writes the final outcome or
        /// the saved path.
        /// </summary>
        public string printOutput;
        /// <summary>
        /// Only the two error handlers set this flag, and nothing in this class clears it. A save
        /// failure in CallToPrinter does not set it.
        /// </summary>
        public bool isPrintError;
        ILogger _logger;
        /// <summary>
        /// A second document loaded from the same bytes as the printer. It is the one written to
        /// disk on print-to-file, and CallToPrinter closes it on both branches.
        /// </summary>
        PDFDocument sampleDoc;

        /// <summary>
        /// Passed as the hive argument to the registry provider's EnumKey call in
        /// AvailablePrinters.
        /// </summary>
        private const uint HIVE_HKCU = 2147483650u;

        #endregion globalVariables

        /// <summary>
        /// MapPrintConfig captures the configured target path here. CallToPrinter later rewrites it
        /// into a bare file name ending in .pdf.
        /// </summary>
        private string fileName;
        /// <summary>
        /// CallToPrinter sets a new GUID at the start of each run, so the log lines and error
        /// messages of one print can be matched.
        /// </summary>
        private string printID = "";
        public PrintPdf(ILogger logger)
        {
            // The same key from resources licenses both the printer object and the document
            // object.
            String key = RenvaVikResources.PDFOneKey;
            PDFPrinter1 = new PDFPrinter(key);
            sampleDoc = new PDFDocument(key);
            _logger = logger;
        }
        /// <summary>
        /// Both objects must be loaded before MapPrintConfig runs, because it sets options on
        /// PDFPrinter1 and adds headers to its loaded document. Exceptions from MapPrintConfig,
        /// from printer validation and from a synchronous print propagate to the caller.
        /// </summary>
        public string PrintPDFDocument(byte[] printContent, PrintConfiguration printConfig)
        {
            String output = "";
            // Through this delegate the same worker can run synchronously with Invoke, or on a
            // thread-pool thread with BeginInvoke.
            var baseDel = new AsyncDelegate(asyncPrintPDFDocument);
            PDFPrinter1.LoadDocument(printContent);
            sampleDoc.Load(printContent);
            MapPrintConfig(printConfig);

            //--> following code is for async print, after setting async mode in app.config. the method should return as soon
            //--> as document is added to print queue, it process will aysnc complete printing and queue it for printing.
            if (IsAsyncPrintEnabled(printConfig))
            {
                // Validation runs only in async mode and before the worker starts, so an
                // unreachable printer is rejected instead of being reported as queued.
                if (!ValidateNetworkPrinter(printConfig.PrinterName, printConfig.IsDefaultPrinter))
                {
                    throw new Exception("InvalidPrinterException");
                }
                int waitTime = 0;
                int maxWaitTime = 0;
                int sleepTime = 500;
                int iterate = 0;
                bool timeOutMsg = false;
                // A missing, empty or non-numeric timeout leaves waitTime at 0, which selects the
                // single short check below.
                if (ConfigurationManager.AppSettings["ASYNC_PRINT_TIMEOUT"] != null && !ConfigurationManager.AppSettings["ASYNC_PRINT_TIMEOUT"].Equals(String.Empty))
                {
                    if (decimal.TryParse(ConfigurationManager.AppSettings["ASYNC_PRINT_TIMEOUT"], out decimal result))
                    {
                        waitTime = (int)result;
                        // Each loop iteration sleeps 500 ms, so doubling the seconds value gives
                        // the iteration count. A timeout of 10 gives 20 checks over about 10
                        // seconds; 2.9 is truncated to 2 and gives 4 checks.
                        maxWaitTime = waitTime * 2;
                    }
                }
                // Starts the worker. From here on, the worker and this method share printOutput
                // and isPrintError.
                IAsyncResult result2 = baseDel.BeginInvoke(printContent, null, null);

                if (waitTime > 0)
                {
                    while (iterate < maxWaitTime)
                    {
                        if (result2.IsCompleted == true)
                        {
                            // EndInvoke is called only once the worker has completed, so it does
                            // not block here, and it rethrows any exception the worker raised.
                            baseDel.EndInvoke(result2);
                            if (isPrintError == false)
                            {
                                output = "Print Successful";
                            }
                            else
                            {
                                // This branch returns a fixed failure text. The no-timeout branch
                                // below returns the handler's detailed printOutput instead.
                                output = "Printing failed";
                            }
                            // Marks that a final result was produced, so the queued message
                            // further down does not replace it.
                            timeOutMsg = true;
                            break;
                        }
                        iterate++;
                        Thread.Sleep(sleepTime);
                    }
                }
                else
                {
                    // Without a timeout, the worker gets one 200 ms chance to finish. A quick
                    // result is returned at once; otherwise the job is reported as queued and the
                    // worker keeps running.
                    Thread.Sleep(200);
                    if (result2.IsCompleted == true)
                    {
                        baseDel.EndInvoke(result2);
                        if (isPrintError == true)
                        {
                            output = printOutput;
                        }
                        else
                        {
                            output = "Print Successful";
                        }
                        return output;
                    }
                    else
                    {
                        output = "Print Queued Successfully";
                    }
                }

                // Reached when the timed loop used up its iterations while the worker was still
                // busy.
                if (timeOutMsg == false)
                {
                    output = "Print Queued Successfully";
                }
            }
            else
            {
                // Synchronous mode runs the worker on the calling thread and returns its
                // printOutput directly.
                output = baseDel.Invoke(printContent);
            }
            return output;
        }

        /// <summary>
        /// A per-request IsAsyncPrint value always wins. Only when it is null does the
        /// IS_ASYNC_PRINT app setting apply, matched against TRUE ignoring case, so "true" enables
        /// async mode while "yes" or a missing key does not.
        /// </summary>
        private bool IsAsyncPrintEnabled(PrintConfiguration printConfig)
        {
            // default is false
            bool result = false;
            if (!printConfig.IsAsyncPrint.HasValue)
            {
                if (ConfigurationManager.AppSettings["IS_ASYNC_PRINT"] != null && ConfigurationManager.AppSettings["IS_ASYNC_PRINT"].ToUpper().Equals("TRUE"))
                {
                    result = true;
                }
            }
            else
            {
                result = printConfig.IsAsyncPrint.Value;
            }
            return result;
        }

        /// <summary>
        /// The handlers are attached before printing so that progress and errors raised during
        /// Print reach printOutput and isPrintError. The printer is closed and disposed once
        /// CallToPrinter returns.
        /// </summary>
        public string asyncPrintPDFDocument(byte[] printContent)
        {
            PDFPrinter1.PrintError += PDFPrinter1_PrintError;
            PDFPrinter1.RenderError += PDFPrinter1_RenderError;
            PDFPrinter1.AfterPrintPage += PDFPrinter1_AfterPrintPage;
            // printersettings must already have been built by MapPrintConfig; CallToPrinter reads
            // PrintToFile back from it.
            PDFPrinter1.PrintOptions = printersettings;
            printOutput = CallToPrinter();
            PDFPrinter1.CloseDocument();
            PDFPrinter1.Dispose();
            return printOutput;
        }

        [ExcludeFromCodeCoverage]
        private string CallToPrinter()
        {
            // The configured PrintToFile value chooses between saving the PDF to disk and sending
            // it to the printer.
            var isPrinttoPDF = PDFPrinter1.PrintOptions.PrintToFile;
            printID = Guid.NewGuid().ToString();
            _logger.Verbose("Begin Printing. PrintID: " + printID);
            if (isPrinttoPDF)
            {
                string saveFilePath = string.Empty;
                // When the configured name includes a folder, that folder is validated and used. A
                // bare name, or no name at all, falls back to the Default_PDF_Directory setting,
                // which is validated with the default-directory error messages.
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    string fileSaveLoc = Path.GetDirectoryName(fileName);
                    if (!string.IsNullOrWhiteSpace(fileSaveLoc))
                    {
                        saveFilePath = GetFileSaveLoc(fileSaveLoc, false);
                    }
                    else
                    {
                        saveFilePath = GetFileSaveLoc(DefaultPDFDirectory, true);
                    }
                    // Only the name part is kept; any given extension is dropped and .pdf is added
                    // below, so "report.txt" is saved as "report.pdf".
                    fileName = Path.GetFileNameWithoutExtension(fileName);
                    fileName = fileName.Trim();
                }
                else
                {
                    saveFilePath = GetFileSaveLoc(DefaultPDFDirectory, true);
                }
                if (String.IsNullOrWhiteSpace(fileName))
                {
                    // A blank name, or one that was only whitespace, is replaced with a timestamp
                    // down to milliseconds.
                    fileName = DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".pdf";
                    saveFilePath = Path.Combine(saveFilePath, fileName);
                }
                else
                {
                    //--> Adding Timestamp if a file with same name already exists and OVERWRITE_SAVED_FILE is set to false
                    if (File.Exists(Path.Combine(saveFilePath, fileName + ".pdf")) && ConfigurationManager.AppSettings["OVERWRITE_SAVED_FILE"]?.ToUpper() == "FALSE")
                    {
                        // Only an explicit FALSE in OVERWRITE_SAVED_FILE adds the timestamp; a
                        // missing key or any other value lets Save overwrite the existing file.
                        // For example, if Report.pdf exists, the new file becomes Report_ followed
                        // by the timestamp, then .pdf.
                        fileName = fileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
                    }
                    fileName = fileName + ".pdf";
                    saveFilePath = Path.Combine(saveFilePath, fileName);
                }

                _logger.Verbose("File Name: " + fileName);
                _logger.Verbose("File Save location: " + saveFilePath);
                try
                {
                    // The file is written from sampleDoc, not from the printer's document.
                    sampleDoc.Save(saveFilePath);
                    _logger.Verbose(saveFilePath + "; Saved sucessfully");
                    printOutput = saveFilePath;
                }
                catch (Exception ex)
                {

                    _logger.Error(ex, "Unable to Save file - error: " + ex.Message + " PrintID: " + printID);
                    // A save failure is returned as text beginning with Error: instead of being
                    // thrown. Exceptions from GetFileSaveLoc above are not caught here and reach
                    // the caller.
                    printOutput = "Error: Unable to Save file :- " + ex.Message;
                }
                finally
                {
                    sampleDoc.Close();
                }
            }
            else
            {
                try
                {
                    // Print reports page problems through the PrintError and RenderError handlers
                    // rather than through a return value.
                    PDFPrinter1.Print();
                }
                finally
                {
                    sampleDoc.Close();
                }
                // After an error, the returned text is whatever printOutput the last handler
                // wrote.
                if (!isPrintError)
                {
                    _logger.Verbose("Print successfull. PrintID: " + printID);
                    printOutput = "Print Successful";
                }
            }
            return printOutput;
        }

        /// <summary>
        /// Returns the expanded path when the folder exists and accepts a new file; otherwise it
        /// logs and throws, with separate messages for the default folder and a configured folder.
        /// A null location skips expansion, and Directory.Exists returns false for null, so a
        /// missing Default_PDF_Directory setting ends in DefaultDirectoryError.
        /// </summary>
        private string GetFileSaveLoc(string fileSaveLocation, bool useDefaultDIrectory)
        {
            if (!string.IsNullOrEmpty(fileSaveLocation))
            {
                // Expands environment variables in configured paths, such as %TEMP%.
                fileSaveLocation = Environment.ExpandEnvironmentVariables(fileSaveLocation);
            }
            try
            {
                if (!Directory.Exists(fileSaveLocation))
                {
                    if (useDefaultDIrectory)
                    {
                        _logger.Error("Default PDF directory does not exists.");
                        throw new Exception("DefaultDirectoryError");
                    }
                    _logger.Error("PDF directory is unavailable.");
                    throw new Exception("PDFSaveDirectorySearchError");
                }

                // Directory ACLs cannot be read under Mono: a file that cannot be created there
                // raises the same UnauthorizedAccessException.
                using (File.Create(Path.Combine(fileSaveLocation, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
            }

            catch (UnauthorizedAccessException ex)
            {
                // Only access failures are translated here; other IO errors from the probe file
                // propagate unchanged.
                if (useDefaultDIrectory)
                {
                    _logger.Error(ex, "Default PDF directory does not have write access: " + ex.Message);
                    throw new Exception("DefaultDirectoryAccessError");
                }
                _logger.Error(ex, "PDF directory does not have permission to save a file. : " + ex.Message);
                throw new Exception("PDFSaveDirectoryAccessError");
            }
            return fileSaveLocation;
        }

        /// <summary>
        /// Each of these getters refreshes appSettings before reading, so edits to the config file
        /// apply without restarting the process. Their empty setters discard any assignment.
        /// </summary>
        private string DefaultPrinter
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                return Convert.ToString(ConfigurationManager.AppSettings.Get("DefaultPrinter"));
            }
            set { }
        }
        /// <summary>
        /// Used as the fallback save folder; a missing key yields null.
        /// </summary>
        private string DefaultPDFDirectory
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                return Convert.ToString(ConfigurationManager.AppSettings.Get("Default_PDF_Directory"));
            }
            set { }
        }

        /// <summary>
        /// Convert.ToBoolean returns false for a missing key and throws FormatException for any
        /// text other than true or false, in any casing.
        /// </summary>
        private bool PrinterConnectivityCheck
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                return Convert.ToBoolean(ConfigurationManager.AppSettings.Get("PrinterConnectivityCheck"));
            }
            set { }
        }

        /// <summary>
        /// Entries are upper-cased and split on semicolons without trimming, so "prn1; prn2" yields
        /// " PRN2" with a leading space. An empty or missing setting returns null, which the caller
        /// treats as having no whitelist.
        /// </summary>
        private List<string> PrinterConnectivityCheckWhitelist
        {
            get
            {
                ConfigurationManager.RefreshSection("appSettings");
                var whitelist = Convert.ToString(ConfigurationManager.AppSettings.Get("PrinterConnectivityCheckWhitelist"))?.ToUpper();
                if (!string.IsNullOrEmpty(whitelist))
                {
                    return whitelist.Split(';').ToList();
                }
                else
                {
                    return null;
                }
            }
            set { }
        }

        #region Delegate
        /// <summary>
        /// Matches asyncPrintPDFDocument, which PrintPDFDocument calls through it both
        /// synchronously and with BeginInvoke.
        /// </summary>
        public delegate string AsyncDelegate(byte[] printContent);
        #endregion Delegate

        #region EventHandling

        [ExcludeFromCodeCoverage]
        private void PDFPrinter1_PrintError(object sender, int pageNumber, Exception e)
        {
            isPrintError = true;
            printOutput = "\n" + "Error: While creating print output on page #" + pageNumber.ToString() + "\n" + "Original Error Message: " + e.Message + "\n" + "PrintId: " + printID;
            _logger.Error("Print Error: " + printOutput);
            // Logging the printer list runs the WMI and registry lookups of AvailablePrinters on
            // every error.
            _logger.Verbose("Available Printers" + string.Join(",", AvailablePrinters().printers.ToArray()));
        }


        [ExcludeFromCodeCoverage]
        private void PDFPrinter1_RenderError(object sender, int pageNum, Exception renderError, ref bool continueRendering)
        {
            isPrintError = true;
            printOutput = "\n" + "\n" + "Error: While rendering page #" + pageNum.ToString() + " on printer." + "\n" + "Original Error Message: " + renderError.Message + "\n" + "PrintId: " + printID;
            _logger.Error("Print Error: " + printOutput);
            _logger.Verbose("Available Printers" + string.Join(",", AvailablePrinters().printers.ToArray()));
        }

        [ExcludeFromCodeCoverage]
        private void PDFPrinter1_AfterPrintPage(object sender, int pageNumber, PrintPageEventArgs e)
        {
            printOutput = "\r" + "Printing page #" + pageNumber.ToString();
            _logger.Verbose(printOutput);
        }
        #endregion EventHandling

        #region AvailablePrinters

        [ExcludeFromCodeCoverage]
        public Printers AvailablePrinters()
        {
            Printers _Printers = new Printers() { printers = new List<string>() };
            try
            {
                // The registry path is keyed by the SID of the user who owns explorer.exe. When no
                // owner is found, translating NO OWNER fails and the catch below skips the network
                // step.
                string username = GetUserName();
                _logger.Verbose("Username :" + username);
                string machineName = Environment.MachineName;
                string securityIdentifier = new NTAccount(username).Translate(typeof(SecurityIdentifier)).ToString();
                _logger.Verbose("SID :" + securityIdentifier);
                ManagementScope scope = new ManagementScope(@"\\" + machineName + @"\root\default");
                ManagementPath path = new ManagementPath("StdRegProv");
                ManagementClass registry = new ManagementClass(scope, path, null);
                String strKeyPath = @"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Providers\\Client Side Rendering Print Provider\\" + securityIdentifier + @"\Printers\Connections";
                // EnumKey fills the third element with the subkey names; it stays null when the
                // key cannot be enumerated.
                object[] parameters = new object[] { HIVE_HKCU, strKeyPath, null };
                registry.InvokeMethod("EnumKey", parameters);
                if (parameters[2] != null)
                {
                    string[] keys = parameters[2] as string[];
                    if (keys != null)
                    {
                        foreach (var key in keys)
                        {
                            // Connection key names hold commas where backslashes belong, so a key
                            // ,,srv,prn becomes \\srv\prn.
                            string keyName = key.Replace(",", @"\");
                            _logger.Verbose("Network shared printer :" + keyName);
                            _Printers.printers.Add(keyName);
                        }
                    }
                    _logger.Warning("Network shared printers not found.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.InnerException != null ? ex.InnerException.ToString() + " \n Message " + ex.Message : ex.Message);
            }

            // Contains is case-sensitive, so a network entry and an installed printer whose names
            // differ only in case both appear.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (!_Printers.printers.Contains(printer))
                {
                    _Printers.printers.Add(printer);
                }
            }
            if (_Printers.printers.Count > 0)
            {
                _logger.Verbose("Identified printers :" + string.Join(",", _Printers.printers.ToArray()));
            }
            else
            {
                _logger.Warning("No printers identified.");
            }

            // Add Virtual Printer
            _Printers.printers.Insert(0, PrinterConstants.SPSVirtualPrinter);
            // The virtual printer is added even when nothing else was found, so the returned list
            // always has at least one entry.
            _logger.Verbose("Added Virtual printer :" + string.Join(",", _Printers.printers.ToArray()));
            return _Printers;
        }

        #endregion AvailablePrinters

        #region Printer Config Mapping

        /// <summary>
        /// Applies the configuration to a fresh PrinterSettings and to PDFPrinter1 options, and
        /// records each applied value in a text block that the finally clause logs even when a step
        /// throws. Exceptions are not caught, so a missing default printer or an unknown printer
        /// name stops PrintPDFDocument before printing starts.
        /// </summary>
        private void MapPrintConfig(PrintConfiguration printConfig)
        {
            StringBuilder sbrPrintSettings = new StringBuilder();
            // Matches sizes written as width X height with optional decimals, such as 4X6 or
            // 8.5X11, once quotes are removed and the text is upper-cased.
            Regex regexPaperName = new Regex("^(\\d*\\.?\\d+[Xx]\\d*\\.?\\d+)$");
            try
            {
                // Captured for CallToPrinter, which derives the save folder and the file name from
                // it.
                fileName = printConfig.PrintFileName;
                printersettings = new PrinterSettings();
                PaperSize paperSize = new PaperSize();
                sbrPrintSettings.AppendLine("Report Type : " + printConfig.ReportType);
                sbrPrintSettings.AppendLine("Site ID : " + printConfig.SiteID);
                sbrPrintSettings.AppendLine("Lab Works User ID : " + printConfig.LWUserID);
                sbrPrintSettings.AppendLine("Lab Works Order No. : " + printConfig.OrderNo);
                int printMeasure = 1;
                // PrintMeasure scales the margins: 1 is the default, and any other value,
                // including 0, is used as given.
                if (printConfig.PrintMeasure != 1)
                {
                    printMeasure = printConfig.PrintMeasure;
                }
                int paperSizeMeasure = 100;
                // PaperSizeMeasure multiplies custom page dimensions. PaperSize values are in
                // hundredths of an inch, and with the default 100 a dimension of 8.5 becomes 850.
                if (printConfig.PaperSizeMeasure != 100)
                {
                    paperSizeMeasure = printConfig.PaperSizeMeasure;
                }
                // Copies
                if (printConfig.Copies != 0)
                {
                    // A Copies value of 0 keeps the PrinterSettings default.
                    printersettings.Copies = printConfig.Copies;
                }
                sbrPrintSettings.AppendLine("No of copies : " + printConfig.Copies);

                // Printer Name as default printer when IsDefaultPrinter flag is set
                if (printConfig.IsDefaultPrinter || string.IsNullOrWhiteSpace(printConfig.PrinterName))
                {
                    // The default route is taken when IsDefaultPrinter is set or no name is given.
                    // If DefaultPrinter is not configured, the whole print fails here.
                    if (string.IsNullOrWhiteSpace(DefaultPrinter))
                    {
                        _logger.Warning("Default Printer Misssing");
                        throw new Exception("DefaultPrinter not configured.");
                    }
                    else
                    {
                        _logger.Warning("Using Default printer: " + DefaultPrinter);
                        // The virtual printer is no device: Mono cannot load printer settings for an unknown name.
                        if (DefaultPrinter.ToUpper() != PrinterConstants.SPSVirtualPrinter.ToUpper())
                            SetPrinterName(DefaultPrinter);
                    }
                }
                else if (printConfig.PrinterName.ToUpper() != PrinterConstants.SPSVirtualPrinter.ToUpper())
                {
                    SetPrinterName(printConfig.PrinterName);
                }
                // The log shows the configured name, which is blank, or not used, when the default
                // printer was taken.
                sbrPrintSettings.AppendLine("Printer name : " + printConfig.PrinterName);

                // Print Range
                switch (printConfig.DocumentPrintRange.ToString())
                {
                    // Cases match the enum names as text; any other value leaves PrintRange at its
                    // default.
                    case "ALL":
                        printersettings.PrintRange = System.Drawing.Printing.PrintRange.AllPages;
                        break;
                    case "SELECTION":
                        printersettings.PrintRange = System.Drawing.Printing.PrintRange.Selection;
                        break;
                    case "PAGES":
                        printersettings.PrintRange = System.Drawing.Printing.PrintRange.SomePages;
                        break;
                    case "CURRENT":
                        printersettings.PrintRange = System.Drawing.Printing.PrintRange.CurrentPage;
                        break;
                }
                sbrPrintSettings.AppendLine("Print Range : " + printConfig.DocumentPrintRange.ToString());

                // Collate
                printersettings.Collate = printConfig.IsCollate;
                sbrPrintSettings.AppendLine("Collate : " + printConfig.IsCollate.ToString());

                // Margins
                printersettings.DefaultPageSettings.Margins.Left = Convert.ToInt32(printConfig.LeftMargin * printMeasure);
                // Each margin is the configured value times printMeasure, passed through
                // Convert.ToInt32. A fractional product is rounded with halves going to the even
                // integer, so 2.5 becomes 2 and 3.5 becomes 4.
                sbrPrintSettings.AppendLine("LeftMargin : " + Convert.ToInt32(printConfig.LeftMargin * printMeasure));
                printersettings.DefaultPageSettings.Margins.Top = Convert.ToInt32(printConfig.TopMargin * printMeasure);
                sbrPrintSettings.AppendLine("TopMargin : " + Convert.ToInt32(printConfig.TopMargin * printMeasure));
                printersettings.DefaultPageSettings.Margins.Right = Convert.ToInt32(printConfig.RightMargin * printMeasure);
                sbrPrintSettings.AppendLine("RightMargin : " + Convert.ToInt32(printConfig.RightMargin * printMeasure));
                printersettings.DefaultPageSettings.Margins.Bottom = Convert.ToInt32(printConfig.BottomMargin * printMeasure);
                sbrPrintSettings.AppendLine("BottomMargin : " + Convert.ToInt32(printConfig.BottomMargin * printMeasure));

                // PrintToFile
                printersettings.PrintToFile = printConfig.IsPrintToFile;

                // Selected Pages
                if (printConfig.SelectedPages != null && printConfig.SelectedPages.Length > 0)
                {
                    // Selected pages are applied only when the array is non-empty; otherwise the
                    // printer keeps its own page selection.
                    PDFPrinter1.SelectedPages = printConfig.SelectedPages;
                }
                sbrPrintSettings.AppendLine("Selected Pages : " + printConfig.SelectedPages);
                // AutoCenter
                PDFPrinter1.AutoCenter = printConfig.IsAutoCenter;
                sbrPrintSettings.AppendLine("AutoCenter  : " + PDFPrinter1.AutoCenter.ToString());

                // AutoRotate
                PDFPrinter1.AutoRotate = printConfig.IsAutoRotate;
                sbrPrintSettings.AppendLine("AutoRotate  : " + PDFPrinter1.AutoRotate.ToString());

                // Printer settings to use metafile rendering
                PDFPrinter1.Preferences.UseMetaFile = printConfig.UseMetaFile;

                // Page Scale Type
                switch (printConfig.DocumentPageScaleType.ToString())
                {
                    case "FIT":
                        PDFPrinter1.PageScaleType = PrintScaleType.Fit;
                        break;
                    case "REDUCE":
                        PDFPrinter1.PageScaleType = PrintScaleType.Reduce;
                        break;
                    case "NONE":
                        PDFPrinter1.PageScaleType = PrintScaleType.None;
                        break;
                }
                sbrPrintSettings.AppendLine("DocumentPageScaleType : " + PDFPrinter1.PageScaleType.ToString());

                // A fresh PaperSource replaces the default one before its RawKind is set.
                printersettings.DefaultPageSettings.PaperSource = new PaperSource();
                string paperSourceKind = "";
                if (string.IsNullOrEmpty(printConfig.DocumentPaperSource))
                {
                    // When no source is given, FormSource is used.
                    printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.FormSource;
                    paperSourceKind = PaperSourceKind.FormSource.ToString();
                }
                else
                {
                    paperSourceKind = printConfig.DocumentPaperSource;
                    // Known source names are matched ignoring case and mapped to the
                    // PaperSourceKind of the same name.
                    switch (printConfig.DocumentPaperSource.ToUpper())
                    {
                        case "UPPER":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Upper;
                            break;
                        case "LOWER":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Lower;
                            break;
                        case "MIDDLE":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Middle;
                            break;
                        case "MANUAL":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Manual;
                            break;
                        case "ENVELOPE":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Envelope;
                            break;
                        case "MANUALFEED":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.ManualFeed;
                            break;
                        case "AUTOMATICFEED":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.AutomaticFeed;
                            break;
                        case "TRACTORFEED":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.TractorFeed;
                            break;
                        case "SMALLFORMAT":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.SmallFormat;
                            break;
                        case "LARGEFORMAT":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.LargeFormat;
                            break;
                        case "LARGECAPACITY":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.LargeCapacity;
                            break;
                        case "CASSETTE":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Cassette;
                            break;
                        case "FORMSOURCE":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.FormSource;
                            break;
                        case "CUSTOM":
                            printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Custom;
                            break;
                        default:
                            // Any other name is looked up among the sources the target printer
                            // reports. printersettings.PrinterName is the configured printer, or
                            // the system default when the virtual printer was chosen.
                            System.Drawing.Printing.PrintDocument printerDocument = new System.Drawing.Printing.PrintDocument();
                            printerDocument.PrinterSettings.PrinterName = printersettings.PrinterName;
                            PaperSource sourceToSet = null;
                            foreach (PaperSource source in printerDocument.PrinterSettings.PaperSources)
                            {
                                // The printer's source name is trimmed and both sides are
                                // upper-cased, so a printer source "Tray 3 " matches a configured
                                // "tray 3".
                                if (source.SourceName.Trim().ToUpper().Equals(printConfig.DocumentPaperSource.ToUpper()))
                                {
                                    sourceToSet = source;
                                    break;
                                }
                            }
                            if (sourceToSet != null)
                            {
                                printersettings.DefaultPageSettings.PaperSource.RawKind = sourceToSet.RawKind;
                            }
                            else
                            {
                                // An unmatched source falls back to Upper, and the log then shows
                                // Upper instead of the requested name.
                                printersettings.DefaultPageSettings.PaperSource.RawKind = (int)PaperSourceKind.Upper;
                                paperSourceKind = "Upper";
                            }
                            break;
                    }
                }
                sbrPrintSettings.AppendLine("PaperSourceKind : " + paperSourceKind);
                // These stay -1 in the log on paths that take an installed size without filling
                // them.
                int paperKind = -1;
                int paperHeight = -1;
                int paperWidth = -1;
                string paperName = "";


                // A paper size is applied only when a real device is targeted: either the default
                // route with a non-virtual DefaultPrinter, or an explicit non-virtual printer
                // name. The virtual printer keeps the default size.
                if ((printConfig.IsDefaultPrinter || string.IsNullOrEmpty(printConfig.PrinterName)) && (!string.IsNullOrWhiteSpace(DefaultPrinter) && DefaultPrinter.ToUpper() != PrinterConstants.SPSVirtualPrinter.ToUpper()) || (!printConfig.IsDefaultPrinter && !string.IsNullOrEmpty(printConfig.PrinterName) && printConfig.PrinterName.ToUpper() != PrinterConstants.SPSVirtualPrinter.ToUpper()))
                {
                    // Document Paper Size
                    if (!String.IsNullOrWhiteSpace(printConfig.DocumentPaperSize))
                    {
                        // The parse ignores case, so "a4" and "Letter" both resolve to PaperKind
                        // members.
                        if (Enum.TryParse(printConfig.DocumentPaperSize, true, out PaperKind value))
                        {
                            if (value == PaperKind.Custom)
                            {
                                paperSize.RawKind = (int)PaperKind.Custom;
                                // Custom needs both dimensions; for example, width 4 and height 6
                                // with the default measure give 400 by 600. If either is 0, the
                                // current page bounds are used instead.
                                if (printConfig.PageWidth != 0 && printConfig.PageHeight != 0)
                                {
                                    paperSize.Height = Convert.ToInt32(printConfig.PageHeight * paperSizeMeasure);
                                    paperSize.Width = Convert.ToInt32(printConfig.PageWidth * paperSizeMeasure);
                                }
                                else
                                {
                                    paperHeight = printersettings.DefaultPageSettings.Bounds.Height;
                                    paperWidth = printersettings.DefaultPageSettings.Bounds.Width;
                                    paperSize.Height = paperHeight;
                                    paperSize.Width = paperWidth;
                                }
                            }
                            else
                            {
                                // Due to print driver issue, the Papersize is need to be created here. As only the Pages with same Papersize are printed
                                PaperSize namedPaperSize = printersettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(size => size.PaperName.Split()[0] == printConfig.DocumentPaperSize);
                                // An installed size matches when the first word of its PaperName
                                // equals the configured text exactly, case included, so "A4"
                                // matches "A4 210 x 297 mm" but "a4" does not. Without a match,
                                // only RawKind is set.
                                if (namedPaperSize == null)
                                {
                                    paperSize.RawKind = (int)value;
                                }
                                else
                                {
                                    paperSize = namedPaperSize;
                                }
                            }
                        }
                        else if (regexPaperName.IsMatch(printConfig.DocumentPaperSize.Replace("\"", "").ToUpper()))
                        {
                            // Width comes before the X and height after it. For example, "4x6"
                            // becomes 4X6 and gives width 400 and height 600 with the default
                            // measure; the int cast drops any fraction left after scaling.
                            paperSize.RawKind = (int)PaperKind.Custom;
                            String customPaperName = printConfig.DocumentPaperSize.Replace("\"", "").ToUpper();
                            paperSize.Height = (int)(Convert.ToDouble(customPaperName.Split('X')[1]) * paperSizeMeasure);
                            paperSize.Width = (int)(Convert.ToDouble(customPaperName.Split('X')[0]) * paperSizeMeasure);
                        }
                        else
                        {
                            // Due to print driver issue, the Papersize is need to be created here. As only the Pages with same Papersize are printed
                            PaperSize installedPaperSize = printersettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(size => size.PaperName.ToString() == printConfig.DocumentPaperSize);
                            // Here the whole installed PaperName must equal the text. With no
                            // match, RawKind 0 is used with the current page bounds.
                            if (installedPaperSize == null)
                            {
                                paperKind = 0;
                                paperHeight = printersettings.DefaultPageSettings.Bounds.Height;
                                paperWidth = printersettings.DefaultPageSettings.Bounds.Width;
                                paperSize.RawKind = paperKind;
                                paperSize.Height = paperHeight;
                                paperSize.Width = paperWidth;
                            }
                            else
                            {
                                paperSize = installedPaperSize;
                            }
                        }
                    }
                    else
                    {
                        // When no paper size is requested, the printer's default size is copied,
                        // including its name.
                        paperKind = (int)printersettings.DefaultPageSettings.PaperSize.Kind;
                        paperHeight = printersettings.DefaultPageSettings.Bounds.Height;
                        paperWidth = printersettings.DefaultPageSettings.Bounds.Width;
                        paperName = printersettings.DefaultPageSettings.PaperSize.PaperName;
                        paperSize.RawKind = paperKind;
                        paperSize.Height = paperHeight;
                        paperSize.Width = paperWidth;
                        paperSize.PaperName = paperName;
                    }
                    sbrPrintSettings.AppendLine("PaperSize : " + paperKind);
                    sbrPrintSettings.AppendLine("PaperHeight : " + paperHeight);
                    sbrPrintSettings.AppendLine("PaperWidth : " + paperWidth);
                    // Installed sizes are assigned as the same PaperSize objects the printer
                    // reported.
                    printersettings.DefaultPageSettings.PaperSize = paperSize;
                }


                // Headers and footers go on every page of the printer's loaded document, except
                // for statement content.
                if (printConfig.printContentType != ContentType.Statement)
                {
                    // Page Header
                    if (printConfig.Header != null && printConfig.Header.Length > 0)
                    {
                        // Drawn in 12 pt Helvetica, aligned left and top; the footer call below
                        // uses the same alignment values.
                        PDFPrinter1.Document.AddHeaderText(printConfig.Header, new PDFFont(StdType1Font.Helvetica, 12),
                                                           PDFHAlignment.Left, PDFVAlignment.Top, "ALL");
                    }

                    // Page Footer
                    if (printConfig.PageFooter != null && printConfig.PageFooter.Length > 0)
                    {
                        PDFPrinter1.Document.AddFooterText(printConfig.PageFooter, new PDFFont(StdType1Font.Helvetica, 12),
                                                           PDFHAlignment.Left, PDFVAlignment.Top, "ALL");
                    }
                }

                printersettings.Duplex = printConfig.DocumentDuplexType;
            }
            finally
            {
                _logger.Verbose(sbrPrintSettings.ToString());
            }
        }

        /// <summary>
        /// Mono's setter throws NullReferenceException for a printer that is not installed, where
        /// .NET Framework takes the name and the next use of the settings throws InvalidPrinterException.
        /// </summary>
        private void SetPrinterName(string printerName)
        {
            // MapPrintConfig does not catch, so this InvalidPrinterException leaves
            // PrintPDFDocument before any print starts.
            try { printersettings.PrinterName = printerName; }
            catch (NullReferenceException) { throw new InvalidPrinterException(printersettings); }
        }

        private string GetUserName()
        {
            string OWNER = "NO OWNER";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Process Where Name = \"explorer.exe\""))
            using (ManagementObjectCollection moc = searcher.Get())
            foreach (ManagementObject mo in moc)
            {
                string[] o = new String[] { String.Empty, String.Empty };
                if (Convert.ToInt32(mo.InvokeMethod("GetOwner", o)) == 0)
                    return o[1] + "\\" + o[0];
            }
            return OWNER;
        }

        /// <summary>
        /// Resolves the default printer the same way MapPrintConfig does, then accepts the virtual
        /// printer without checks. Any other name goes on to the connectivity check.
        /// </summary>
        public bool ValidateNetworkPrinter(string printerName, bool isDefaultPrinter)
        {
            if ((String.IsNullOrEmpty(printerName)) || (isDefaultPrinter == true))
            {
                printerName = DefaultPrinter;
            }
            //--> Returning True when virtual printer is getting used.
            if (printerName.ToUpper() == PrinterConstants.SPSVirtualPrinter.ToUpper())
            {
                return true;
            }
            return GetNetworkPrinterName(printerName);

        }
        /// <summary>
        /// Returns true unless four things hold together: the check is enabled, the name is not
        /// whitelisted, WMI reports the printer as non-local with a port, and that port's host does
        /// not answer a ping. A printer WMI cannot find has a null port and passes.
        /// </summary>
        private Boolean GetNetworkPrinterName(string printerName)
        {
            Boolean isPrinterConnOk = true;
            if (PrinterConnectivityCheck)
            {
                // The whitelist property re-reads the config each time it is read; names are
                // compared upper-cased.
                if (PrinterConnectivityCheckWhitelist == null || !PrinterConnectivityCheckWhitelist.Contains(printerName.ToUpper()))
                {
                    WmiPrinterProperties wmiPrinterProperties = WMIPrinterQuery(printerName);
                    if (wmiPrinterProperties != null && !string.IsNullOrEmpty(wmiPrinterProperties.port) && !wmiPrinterProperties.isLocal)
                    {
                        isPrinterConnOk = CheckPrinterConn(wmiPrinterProperties);
                    }
                }
            }
            return isPrinterConnOk;
        }

        /// <summary>
        /// An IP port name is pinged directly. A WSD or USB port pings the part of the server name
        /// after its last backslash, so \\printsrv pings printsrv. Any other port type passes
        /// without a ping.
        /// </summary>
        private Boolean CheckPrinterConn(WmiPrinterProperties wmiPrinterProperties)
        {
            Boolean isPrinterConnOk = true;
            string portIP = GetPrinterIP(wmiPrinterProperties.port);

            if (portIP != null)
            {
                isPrinterConnOk = PingHost(portIP);
            }
            else if (wmiPrinterProperties.port.StartsWith("WSD") || wmiPrinterProperties.port.StartsWith("USB"))
            {
                isPrinterConnOk = PingHost(wmiPrinterProperties.serverName.Substring(wmiPrinterProperties.serverName.LastIndexOf(@"\") + 1));
            }
            return isPrinterConnOk;
        }


        /// <summary>
        /// Any exception, such as a name that cannot be resolved, is logged and counts as
        /// unreachable; the default ping timeout applies.
        /// </summary>
        private bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occured while trying to ping network printer. - error: " + ex.Message);
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }
            return pingable;
        }


        /// <summary>
        /// Everything from the first underscore onward is dropped before parsing, so a port made of
        /// an IPv4 address followed by _1 yields just the address. Names that are still not an
        /// address after this return null.
        /// </summary>
        private string GetPrinterIP(string portName)
        {
            var portDelim = portName.IndexOf("_");

            if (portDelim > -1)
            {
                portName = portName.Substring(0, portDelim);
            }

            if (IPAddress.TryParse(portName, out IPAddress addr))
            {
                return portName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Holds the four Win32_Printer values the connectivity check uses; when no printer matches
        /// they stay false and null.
        /// </summary>
        internal class WmiPrinterProperties
        {
            public WmiPrinterProperties()
            {

            }
            public bool isLocal { get; set; }
            public string port { get; set; }
            public string serverName { get; set; }
            public string shareName { get; set; }

        }

        /// <summary>
        /// Scans every printer WMI lists and takes the first whose name matches ignoring case.
        /// Errors while enumerating are logged and whatever was filled so far is returned, so the
        /// result is never null.
        /// </summary>
        private WmiPrinterProperties WMIPrinterQuery(string printerName)
        {
            _logger.Verbose("PrinterName recived in WMIPrinterQuery() :" + printerName);
            WmiPrinterProperties wmiPrinterProperties = new WmiPrinterProperties();
            using (ManagementObjectSearcher printerQuery = new ManagementObjectSearcher("SELECT * from Win32_Printer"))
            {
                using (ManagementObjectCollection printer = printerQuery.Get())
                {
                    try
                    {
                        foreach (ManagementObject mo in printer)
                        {
                            _logger.Verbose("PrinterName found in WMIPrinterQuery() :" + mo.Properties["Name"].Value.ToString());
                            if (mo.Properties["Name"].Value.ToString().ToUpper() == printerName.ToUpper())
                            {
                                wmiPrinterProperties.isLocal = (bool)mo.Properties["Local"].Value;
                                wmiPrinterProperties.port = (string)mo.Properties["PortName"].Value;
                                wmiPrinterProperties.serverName = (string)mo.Properties["ServerName"].Value;
                                wmiPrinterProperties.shareName = (string)mo.Properties["ShareName"].Value;
                                _logger.Verbose("wmiPrinterProperties.isLocal = :" + wmiPrinterProperties.isLocal.ToString());
                                _logger.Verbose("wmiPrinterProperties.port = :" + wmiPrinterProperties.port);
                                _logger.Verbose("wmiPrinterProperties.serverName = :" + wmiPrinterProperties.serverName);
                                _logger.Verbose("wmiPrinterProperties.shareName = :" + wmiPrinterProperties.shareName);
                                break;
                            }
                        }
                    }
                    catch (ManagementException ex)
                    {
                        _logger.Error(ex, "Error occured while trying to WMIPrinterQuery() ManagementException error: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error occured while trying to WMIPrinterQuery() error: " + ex.Message);
                    }
                }
            }
            return wmiPrinterProperties;
        }
        #endregion Printer Config Mapping


        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
        }
    }
}
