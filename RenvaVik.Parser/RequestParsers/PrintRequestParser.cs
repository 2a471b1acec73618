/*
 * Turns a print request into PDF bytes according to its content type, then prints it, returns it
 * as base64 or saves it to a file according to its request type, and wraps the outcome in a
 * Response. The class also lists printers, sends raw printer commands, and reroutes requests aimed
 * at the virtual save-as-PDF printer. ValidateVirtualPrinter rewrites RequestType, which the
 * second switch in processPrintRequest reads. Exceptions from conversion, validation or printing
 * are not caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using HtmlAgilityPack;
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Models;
using RenvaVik.Common.Resources;
using Brividor.Management.Shared.Interfaces;

namespace RenvaVik.Parser.RequestParsers
{
    public class PrintRequestParser : IRequestParser
    {
        IPdfConversion _pdfConversion;
        IPrintPdf _printPdf;
        ILogger _logger;
        IRawPrint _rawPrint;

        public PrintRequestParser(IPdfConversion pdfConversion, IPrintPdf printPdf, ILogger logger, IRawPrint rawPrint)
        {
            _logger = logger;
            _pdfConversion = pdfConversion;
            _printPdf = printPdf;
            _rawPrint = rawPrint;
        }

        /// <summary>
        /// Refreshes appSettings on every read, so an edited config file takes effect without a
        /// restart; the setter discards any value.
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
        /// StatusCode starts at 200 and becomes 400 only when isSuccessfull ends up false. The
        /// shown branches leave it false only for a failed PrintToFile.
        /// </summary>
        public Response<PrintResponse> processPrintRequest(Request<PrintConfiguration> printRequest, string CallerRootURL)
        {
            Response<PrintResponse> _response = new Response<PrintResponse>();
            _response.StatusCode = 200;
	        ErrorData _errorD = new ErrorData();
            // Empty or null content throws before any conversion. In the print queue this becomes
            // that attempt's error text.
            if (printRequest.RequestData.printContent == null || printRequest.RequestData.printContent.Length == 0)
                throw new Exception("NoDatatoPrint");
            Byte[] pdfByteCode = null;
            _logger.Verbose("printContentType : " + printRequest.RequestData.printContentType);
            switch (printRequest.RequestData.printContentType)
            {
                case ContentType.html:
                    // ValidateHtml either throws or returns true, and it also rewrites
                    // printContent, so it must run before ConvertToPdf reads the content.
                    if (printRequest.RequestData.ByPassHTMLValidation || ValidateHtml(printRequest))
                    {
                        if (printRequest.RequestData.ByPassHTMLValidation) _logger.Verbose("html Validation Skipped..");
                        else _logger.Verbose("html Validation Successfull..");

                        pdfByteCode = _pdfConversion.ConvertToPdf(printRequest.RequestData);
                        _response.statusMessage = "Converted to PDF successfully";
                        _logger.Verbose(_response.statusMessage);
                    }
                    break;
                case ContentType.pdfBase64string:
                    // Decoded directly without conversion; invalid base64 makes
                    // Convert.FromBase64String throw a FormatException.
                    pdfByteCode = Convert.FromBase64String(printRequest.RequestData.printContent);
                    _logger.Verbose("Converted to pdf array from base64string..");
                    break;
                case ContentType.plaintext:
                    pdfByteCode = _pdfConversion.ConvertToPdf(printRequest.RequestData); //ZPL to PDF should convert the printRequest
                    break;
                default:
                    _logger.Verbose("Default content type is used");
                    // Any other content type goes to the same converter as HTML but skips HTML
                    // validation.
                    pdfByteCode = _pdfConversion.ConvertToPdf(printRequest.RequestData);
                    break;
            }
            //printRequest.RequestType 
            //0 for Printing, 1 for PDF save, 2 for PDF base64 string.
            switch (printRequest.RequestType)
            {
                case RequestType.Print:
                    // The request is marked successful whatever text PrintPDFDocument returns;
                    // only an exception signals failure here.
                    string statusMessage = _printPdf.PrintPDFDocument(pdfByteCode, printRequest.RequestData);
                    _response.isSuccessfull = true;
                    _response.statusMessage = statusMessage;
                    _logger.Verbose("Print status : " + _response.statusMessage);
                    break;
                case RequestType.GeneratePDF:
                    // Nothing is printed; the converted bytes are returned to the caller as
                    // base64.
                    _response.isSuccessfull = true;
                    _response.statusMessage = "PDF generated successfully";
                    _logger.Verbose("Print status : " + _response.statusMessage);
                    PrintResponse pdfPrint = new PrintResponse();
                    pdfPrint.base64stringPDF = Convert.ToBase64String(pdfByteCode);
                    _response.responseData = pdfPrint;
                    break;
                case RequestType.PrintToFile:
                    // This mutates the caller's request data before it is passed to
                    // PrintPDFDocument.
                    printRequest.RequestData.IsPrintToFile = true;
                    PrintResponse _pdfPrint = new PrintResponse();
                    string outPut = _printPdf.PrintPDFDocument(pdfByteCode, printRequest.RequestData);
                    // The returned text is split on ':' and a first segment of "Error" means
                    // failure. A success path such as "C:\pdf\a.pdf" splits to "C", so it counts
                    // as success and the whole text becomes PDFName. Output of exactly "Error"
                    // with no colon makes _statusMessage[1] throw.
                    string[] _statusMessage = outPut.Split(':');
                    if (_statusMessage[0] != "Error")
                    {
                        _response.statusMessage = "File saved sucessfully";
                        _response.isSuccessfull = true;
                        _pdfPrint.base64stringPDF = Convert.ToBase64String(pdfByteCode);
                        _pdfPrint.PDFName = outPut;
                    }
                    else
                    {
                        // Only this message, trimmed and lowercased, gets the SP_ERR_012 error
                        // detail; other errors leave errorDetail unset.
                        if (_statusMessage[1].Trim().ToLower() == "unable to save file")
                        {
                            _errorD.errorCode = "SP_ERR_012";
                            _errorD.errorMessage = "PDF directory does not have permission to save a file.";
                            _response.errorDetail = _errorD;
                        }
                        _response.statusMessage = outPut;
                        _response.isSuccessfull = false;
                        _pdfPrint.base64stringPDF = null;
                        _pdfPrint.PDFName = null;
                    }
                    _response.responseData = _pdfPrint;
                    _logger.Verbose("Print status : " + _response.statusMessage);
                    break;
                default:
                    // Unknown request types are handled like Print.
                    string defaultMessage = _printPdf.PrintPDFDocument(pdfByteCode, printRequest.RequestData);
                    _response.isSuccessfull = true;
                    _response.statusMessage = defaultMessage;
                    _logger.Verbose("Print status : " + _response.statusMessage);
                    break;
            }
            if (!_response.isSuccessfull)
            {
                _response.StatusCode = 400;
            }
            return _response;
        }

        //Validates the html
        private bool ValidateHtml(Request<PrintConfiguration> printConfig)
        {
            // Any parse error is logged with its position and causes a FormatException("HTML"), so
            // this method never returns false.
            string content = printConfig.RequestData.printContent;
            HtmlDocument doc = new HtmlDocument();
            // Parse the HTML into a new document model.
            doc.LoadHtml(content);

            if (doc.ParseErrors.Count() > 0)
            {
                doc.ParseErrors.ToList().ForEach(x => _logger.Error("Html Validation Failed. Error : " +
                    "\nHtmlParseErrorCode : " + x.Code.ToString() +
                    " \n Line : " + x.Line.ToString() +
                    "\n LinePosition : " + x.LinePosition.ToString() +
                    "\n Reason : " + x.Reason +
                    " \n SurceText : " + x.SourceText +
                    "\n StreamPosition : " + x.StreamPosition.ToString()));
                throw new FormatException("HTML");
            }

            try
            {
                // Numbers the rewritten images in document order: the first gets "?1", the second
                // "?2", and so on.
                int count = 1;
                ((IEnumerable<HtmlNode>)doc.DocumentNode.SelectNodes("//img") ?? Enumerable.Empty<HtmlNode>()).ToList().ForEach(image =>
                {
                    if (HttpUtility.ParseQueryString(new Uri(image.Attributes["src"].Value).Query).Count <= 0 && !image.Attributes["src"].Value.ToString().ToUpper().StartsWith("DATA:IMAGE/PNG;BASE64"))
                        image.SetAttributeValue("src", image.Attributes["src"].Value + "?" + count++);
                });
                // The rewritten markup replaces the request's content, so the converter uses the
                // changed image URLs.
                printConfig.RequestData.printContent = doc.DocumentNode.InnerHtml;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error occured in modifying the image url - error: " + e.Message);
            }
            // Failures while rewriting image URLs are only logged; validation still succeeds.
            return true;
        }

        /// <summary>
        /// This function is called to returns the list of printers.
        /// </summary>
        /// <returns></returns>
        public Response<Printers> EnumeratePrinter()
        {
            // Always reports success; an exception from the printer lookup propagates to the
            // caller.
            Response<Printers> response = new Response<Printers>();
            Printers _printers = getPrinters();

            response.isSuccessfull = true;
            response.responseData = _printers;
            response.StatusCode = 200;
            response.statusMessage = "Printer List generated successfully";
            return response;
        }

        /// <summary>
        /// Virtual, so a subclass can supply the printer list instead of IPrintPdf.
        /// </summary>
        public virtual Printers getPrinters()
        {
            return _printPdf.AvailablePrinters();
        }


        public Response<PrintResponse> processRawPrint(string printerName, string rawCommand)
        {
            // Raw commands arrive HTML-encoded, and entities such as &amp; are decoded back to the
            // characters the printer expects.
            string Decodedraw = HttpUtility.HtmlDecode(rawCommand);
            Response<PrintResponse> _response = new Response<PrintResponse>() { StatusCode = 200 };
            // A printer that refuses the label throws, and the API's exception handler answers.
            string returned = _rawPrint.SendZPLToPrinter(printerName, Decodedraw);

            // Marked successful whatever text the printer call returns; the returned text becomes
            // the status message.
            _response.isSuccessfull = true;
            _response.statusMessage = returned;
            return _response;
        }

        /// <summary>
        /// Sends requests for the save-as-PDF printer to PrintToFile. That happens when the printer
        /// is named explicitly, or when the default printer is used and it is that printer. The
        /// name is matched case-insensitively. The same request object is changed and returned.
        /// </summary>
        public Request<PrintConfiguration> ValidateVirtualPrinter(Request<PrintConfiguration> printConfig)
        {
            if (string.IsNullOrEmpty(printConfig.RequestData.PrinterName) || printConfig.RequestData.IsDefaultPrinter == true)
            {
                // With no default printer configured, DefaultPrinter is null, the comparison
                // fails, and RequestType stays unchanged.
                if (DefaultPrinter?.ToUpper() == PrinterConstants.SPSVirtualPrinter.ToUpper())
                    printConfig.RequestType = RequestType.PrintToFile;
            }
            else
            {
                if (printConfig.RequestData.PrinterName.ToUpper() == PrinterConstants.SPSVirtualPrinter.ToUpper())
                    printConfig.RequestType = RequestType.PrintToFile;
            }
            return printConfig;
        }
    }
}
