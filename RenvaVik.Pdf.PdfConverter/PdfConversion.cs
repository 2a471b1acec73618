using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Brividor.Management.Shared.Interfaces;
using WebSupergoo.ABCpdf11;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Models;

namespace RenvaVik.Pdf.PdfConverter
{
    public class PdfConversion : IPdfConversion, IDisposable, ICleanUp
    {
        /// <summary>
        /// Used throughout and must not be null. The constructor dereferences it immediately.
        /// </summary>
        private ILogger _logger;
        private StringBuilder logs;

        /// <summary>
        /// Pdf conversion Init
        /// </summary>
        /// <param name="abcPdfLicense"></param>
        /// <param name="logger"></param>
        [ExcludeFromCodeCoverage]
        public PdfConversion(string abcPdfLicense, ILogger logger)
        {
            _logger = logger;
            // The licence is installed on every construction, before any Doc is created.
            XSettings.InstallLicense(abcPdfLicense);
            _logger.Verbose("PDF Conversion initialized");
            logs = new StringBuilder();
        }

        /// <summary>
        /// ConvertToPdf
        /// </summary>
        /// <param name="printConf"></param>
        /// <returns></returns>
        public byte[] ConvertToPdf(PrintConfiguration printConf)
        {
            byte[] result = null;

            // Empty content skips conversion, and the method returns null rather than an empty
            // array.
            if (printConf.printContent.Length > 0)
            {
                try
                {
                    _logger.Verbose("PDF Conversion starting..");
                    result = ConvertHTMLToPDF(printConf).ToArray();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                    // The original exception is only logged. Callers receive a new exception with
                    // a fixed message and no inner exception.
                    throw new Exception("PDFConversionError");
                }
            }
            _logger.Verbose("PDF Conversion Done.");
            // Cleanup runs after both a successful conversion and an empty one. It is skipped when
            // the conversion throws, because the throw leaves the method first.
            ClearTemporaryFilesAndFolders(); //Delete the temporary location file 
            return result;
        }

        /// <summary>
        /// Converts the HTML to pdf doc and returns memory stream of PDF
        /// </summary>
        /// <param name="printConf"></param>
        /// <returns></returns>
        private MemoryStream ConvertHTMLToPDF(PrintConfiguration printConf)
        {
            MemoryStream pdfMemoryStream = new MemoryStream();
            using (var pdfDoc = new Doc())
            {
                SetDocHtmlOptions(pdfDoc, printConf);

                //Converts the given Html Source to a pdf document
                int theID = pdfDoc.AddImageHtml(printConf.printContent);
                _logger.Verbose("html is converted and added to PDF doc..");
                //continue converting while there is something to add first convert the html source
                //then keep converting asmore content is available
                while (true)
                {
                    // if we are now done all content has been added and the chainable property is false
                    if (!pdfDoc.Chainable(theID))
                        break;

                    // otherwise add a page of content and continue
                    pdfDoc.Page = pdfDoc.AddPage();
                    // AddImageToChain returns the ID of the newly added part, so the chain check
                    // on the next pass looks at the latest page. The loop stops once no HTML
                    // remains to flow.
                    theID = pdfDoc.AddImageToChain(theID);
                }

                //Moves the position of the header and footer
                if (printConf.Header != null && printConf.Header.Length > 0)
                {
                    // Footer handling below can overwrite these positions when both a header and a
                    // footer are present.
                    pdfDoc.HPos = 0;
                    pdfDoc.VPos = 0;
                    _logger.Verbose("Header position is set to H:" + pdfDoc.HPos + ",V:" + pdfDoc.VPos);
                }
                if (printConf.PageFooter != null && printConf.PageFooter.Length > 0)
                {
                    if (printConf.IsLandscape)
                    {
                        pdfDoc.HPos = 0.01;
                        pdfDoc.VPos = 0.9;
                        pdfDoc.Rect.String = "50 -90 617 700";
                    }
                    else
                    {
                        // Rect strings are left, bottom, right, top. After the move below, "100 10
                        // 617 700" becomes "10 775 527 1465".
                        pdfDoc.Rect.String = "100 10 617 700";
                        //to Adjust position accoridng to every pages assigned for print Job.
                        pdfDoc.Rect.Move(-90, 765); // 765 is the y-movement for page numbers, -90 is the value needed to calculate the Page Numbers Center
                    }
                    _logger.Verbose("Footer position is set to H:" + pdfDoc.HPos + ",V:" + pdfDoc.VPos);
                    // Every page gets "i of N", e.g. a 3-page document gets "1 of 3", "2 of 3" and
                    // "3 of 3". The page count is read after chaining, so it includes every added
                    // page.
                    for (int i = 1; i <= pdfDoc.PageCount; i++)
                    {
                        pdfDoc.PageNumber = i;
                        pdfDoc.AddText(i.ToString() + " of " + pdfDoc.PageCount.ToString());
                        // Flattening per page fixes the number text into that page before moving
                        // to the next one.
                        pdfDoc.Flatten();
                    }
                    _logger.Verbose("Received footer text:" + printConf.PageFooter + "; Number of pages in PDF :" + pdfDoc.PageCount);
                }
                else
                {
                    _logger.Warning("No footer Info recieved");
                }
                // Flattened once more so pages without a footer are also finalized before saving.
                pdfDoc.Flatten();
                if (pdfDoc.PageCount > 0)
                {
                    // The document is left on its first page before saving. This is guarded
                    // because a document with no pages has no page 1.
                    pdfDoc.PageNumber = 1;
                }
                _logger.Verbose("PDF memory stream updated..");
                // Save leaves the stream positioned at the end. ConvertToPdf uses ToArray, which
                // ignores the position, so this does not matter there.
                pdfDoc.Save(pdfMemoryStream);
                //We need to remove Doc from memory
                pdfDoc.Clear();
            }
            // The stream stays usable after the Doc is disposed because the PDF bytes were already
            // written into it.
            return pdfMemoryStream;
        }

        /// <summary>
        /// Sets the Doc Options
        /// </summary>
        /// <param name="pdfDoc"></param>
        /// <param name="printConfig"></param>
        private void SetDocHtmlOptions(Doc pdfDoc, PrintConfiguration printConfig)
        {
            int portraitWidth = 612;
            int portraitHeight =  792;        
            int landScapeHeight = 785; // Landscape portrait height is based on page size to not break page to next extra page.Usually 3inch is less than (785-(792)).
            int landScapeWidth = 605;
            try
            {
                if (printConfig.ReportType == "SpecimenLabel" && printConfig.PageHeight > 0 && printConfig.PageWidth > 0)
                {
                    // For specimen labels, width and height are deliberately taken crosswise: the
                    // page width comes from PageHeight and the height from PageWidth.
                    portraitWidth = Convert.ToInt32(printConfig.PageHeight);
                    portraitHeight = Convert.ToInt32(printConfig.PageWidth);
                    logs.AppendLine("Landscape width is :" + portraitWidth.ToString());
                    logs.AppendLine("Portrait height is :" + portraitHeight.ToString());
                }
                else if (printConfig.IsLandscape)
                {
                    portraitWidth = landScapeWidth;
                    logs.AppendLine("Landscape width is :" + portraitWidth.ToString());
                    // In landscape, the height only grows beyond the default and never shrinks
                    // below it.
                    if (printConfig.PageHeight > portraitHeight)
                    {
                        portraitHeight = Convert.ToInt32(printConfig.PageHeight);
                    }
                }
                else 
                {
                    // Portrait always uses the reduced height. Only the width can be enlarged from
                    // the configuration.
                    portraitHeight = landScapeHeight;
                    logs.AppendLine("Portrait height is :" + portraitHeight.ToString());
                    if (printConfig.PageWidth > portraitWidth)
                    {
                        portraitWidth = Convert.ToInt32(printConfig.PageWidth);
                    }

                }
                // MediaBox is the physical page size; Rect is the area inside the MediaBox where this code is allowed to write
                pdfDoc.MediaBox.String = !string.IsNullOrEmpty(printConfig.PrintableMediaBoxSize) ? printConfig.PrintableMediaBoxSize : "0 0 " + portraitWidth + " " + portraitHeight;
                //doc is modfiied to support broken tables to splilt across doc pages
                pdfDoc.Rect.String = pdfDoc.MediaBox.String;
                // Portrait measures from the top, landscape from the bottom. The rotation and
                // translation defaults below assume this.
                pdfDoc.TopDown = !printConfig.IsLandscape;
                // if this is landscape

                if (printConfig.IsLandscape)
                {
                    logs.AppendLine("Landscape:True");
                    // rotate the page so everything aligns with the left/bottom
                    pdfDoc.Transform.Rotate(GetValue<double>(printConfig.RotationAngle, 90), GetValue<double>(printConfig.RotationAnchorX, pdfDoc.MediaBox.Left), GetValue<double>(printConfig.RotationAnchorY, pdfDoc.MediaBox.Bottom));
                    // move the current point to the correct position after rotation
                    pdfDoc.Transform.Translate(GetValue<double>(printConfig.TranslateX, pdfDoc.MediaBox.Width + printConfig.TopMargin), GetValue<double>(printConfig.TranslateY, printConfig.LeftMargin));
                    // adjust the rectangle where i can write   
                    pdfDoc.Rect.Width = pdfDoc.MediaBox.Height;
                    // Width and height are swapped because the content is drawn rotated, so the
                    // writable area must match the turned page.
                    pdfDoc.Rect.Height = pdfDoc.MediaBox.Width;
                    pdfDoc.Rect.Move(GetValue<double>(printConfig.RectMoveX, 50), GetValue<double>(printConfig.RectMoveY, -5));//This is used to maintain the report align to top.

                    // scale the report table(rect) down until it fits
                    pdfDoc.Transform.Magnify(GetValue<double>(printConfig.MagnifyScaleX, 0.93), GetValue<double>(printConfig.MagnifyScaleY, 1), GetValue<double>(printConfig.MagnifyAnchorX, 0), GetValue<double>(printConfig.MagnifyAnchorY, 0));
                }
                else
                {
                    logs.AppendLine("Portriat:True");
                    if (!string.IsNullOrEmpty(printConfig.RotationAngle))
                    {
                        pdfDoc.Transform.Rotate(GetValue<double>(printConfig.RotationAngle), GetValue<double>(printConfig.RotationAnchorX, pdfDoc.MediaBox.Left), GetValue<double>(printConfig.RotationAnchorY, pdfDoc.MediaBox.Bottom));
                    }
                    pdfDoc.Transform.Translate(GetValue<double>(printConfig.TranslateX, 0), GetValue<double>(printConfig.TranslateY, 0));
                    //This Check is preventing PDF to be generated with header and footer when making multiple copies.
                    if (printConfig.AvailableMaxHeight > 0)
                    {
                        //Update the rect value to show this header on page
                        pdfDoc.Rect.Move(GetValue<double>(printConfig.RectMoveX, 5), GetValue<double>(printConfig.RectMoveY, -8));//"5 -8" This is used to maintain the report align to top.
                        // Unless overridden, this scales vertically to 0.95 around the point (302,
                        // 500). It is applied only when AvailableMaxHeight is positive.
                        pdfDoc.Transform.Magnify(GetValue<double>(printConfig.MagnifyScaleX, 1), GetValue<double>(printConfig.MagnifyScaleY, 0.95), GetValue<double>(printConfig.MagnifyAnchorX, 302), GetValue<double>(printConfig.MagnifyAnchorY, 500));
                    }

                }

                //Setting PDF quality based on Region DPI
                pdfDoc.Rendering.DotsPerInch = printConfig.DotsPerInch;
                if(printConfig.Engine != null)
                {
                    // Engine names are matched case-insensitively. Any unrecognized name falls
                    // back to Gecko, the same as a null name.
                    switch (printConfig.Engine.ToUpper())
                    {
                        case "CHROME":
                            pdfDoc.HtmlOptions.Engine = EngineType.Chrome;
                            break;
                        case "MSHTML":
                            pdfDoc.HtmlOptions.Engine = EngineType.MSHTML;
                            break;
                        default:
                            pdfDoc.HtmlOptions.Engine = EngineType.Gecko;
                            break;
                    }
                }
                else {
                    pdfDoc.HtmlOptions.Engine = EngineType.Gecko;
                }
                //Set Image Quality
                pdfDoc.HtmlOptions.ImageQuality = printConfig.ImageQuality;
                pdfDoc.HtmlOptions.AddLinks = printConfig.AddLinks;
                pdfDoc.HtmlOptions.TargetLinks = printConfig.TargetLinks;
                
                //This option instructs the engine whether to act as a web browser by getting any missing data (such as images and style sheets) 
                //from the internet rather than assuming that they will be available locally.
                pdfDoc.HtmlOptions.HostWebBrowser = printConfig.HostWebBrowser;
                //This option instructs the engine to pause and wait for any JavaScript to execute before saving the output.
                pdfDoc.HtmlOptions.UseScript = printConfig.UseScript;
                //This option instructs the engine to load all content fresh from the internet, ignoring any content in the local cache.
                pdfDoc.HtmlOptions.UseNoCache = printConfig.UseNoCache;
                //set of choices providing a "hint" about the proposed output media for the current document.
                //The media type is important because it is used to control rendering in several places in the HTML/CSS,
                //notably with respect to @media rules.
                if (printConfig.Media != null)
                {
                    string _media = printConfig.Media.ToUpper();                   
                    // Only "SCREEN", in any case, selects screen media. Every other value,
                    // including an empty string, means print.
                    if (_media == "SCREEN")
                    {
                        pdfDoc.HtmlOptions.Media = MediaType.Screen;
                    }
                    else
                    {
                        pdfDoc.HtmlOptions.Media = MediaType.Print;
                    }
                }
                else
                {
                    pdfDoc.HtmlOptions.Media = MediaType.Print;
                }                
                
                //Zero means disable line-length snap rounding.
                //An excessively large value might impact performance.
                //A good compromise is 0.001.
                pdfDoc.HtmlOptions.NoSnapRounding = printConfig.NoSnapRounding;
                //Sets how long to wait for any html content to load.
                if (printConfig.Timeout > 0)
                {
                    pdfDoc.HtmlOptions.Timeout = printConfig.Timeout;
                }
                else
                {
                    try
                    {
                        // A missing key gives null, which converts to 0, so the 60000 ms default
                        // applies. A non-numeric value throws, and the catch leaves the engine's
                        // own timeout in place.
                        int timeout = Convert.ToInt32(ConfigurationManager.AppSettings.Get("ABCPDF_TIMEOUT_VALUE"));
                        pdfDoc.HtmlOptions.Timeout = timeout > 0 ? timeout : 60000;
                    }
                    catch
                    {
                        _logger.Verbose("Time Out Config Value is Invalid");
                    }
                }
            
                logs.Append("PDF Settings initialize done..");
            }
            finally
            {
                // Runs even if a setting throws, so the settings applied so far are still logged.
                _logger.Verbose(logs.ToString());
                logs.Clear();
            }

        }
        //Deleting the temporary created folders from root, keeping the most recent one
        public void ClearTemporaryFilesAndFolders()
        {
            try
            {
                // Only folder names made of four groups of four letters or digits joined by
                // hyphens are treated as temporary. Anything else under the base directory is
                // never touched.
                Regex rx = new Regex("^([0-9A-Za-z]{4}[-][0-9A-Za-z]{4}[-][0-9A-Za-z]{4}[-][0-9A-Za-z]{4})$", RegexOptions.IgnoreCase);
                DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                DirectoryInfo[] fileGUIDFolders = root.GetDirectories().Where(d => rx.IsMatch(d.Name)).OrderByDescending(d => d.LastWriteTime).ToArray();
                // The folders are sorted newest first, so starting at index 1 keeps only the most
                // recently written one and deletes every other match with its contents.
                for (int i = 1; i < fileGUIDFolders.Length; i++)
                {
                    fileGUIDFolders[i].Delete(true);
                }
            }
            catch (IOException exception)
            {
                // Only IOException is caught here. Any other exception from enumerating or
                // deleting propagates to the caller.
                _logger.Error(exception, "Folder cannot be deleted because it is being used by another process.");
            }
        }
        /// <summary>
        /// To override Default Disposal
        /// </summary>
        public void Dispose()
        {
        }

        private T GetValue<T>(string input, T fallback = default(T))
        {
            // Looks up a static TryParse(string, out T) by reflection, so T must declare one.
            // Otherwise parser is null and Invoke throws.
            var parser = typeof(T).GetMethod("TryParse", new[] { typeof(string), typeof(T).MakeByRefType() });
            T result = fallback;
            object[] parameters = new object[] { input, result };
            // After Invoke, the out value sits in parameters[1], not in result. A missing or
            // unparsable setting gives the caller's fallback.
            if (!string.IsNullOrEmpty(input) && (bool)parser.Invoke(null, parameters))
            {
                result = (T)parameters[1];
            }
            return result;
        }
    }
}
