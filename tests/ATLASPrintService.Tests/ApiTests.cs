using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ATLASPrintService.Tests
{
    /// <summary>The service as mono-service runs it, against the management server stand-in, with its print API on a free port.</summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// The test printer is expected to write each job as a file here. NewJob finds a job by
        /// comparing this folder's listing before and after a call.
        /// </summary>
        public const string JobFolder = "/var/spool/aps-printer";
        private readonly ManagementServerProcess _server = new ManagementServerProcess();
        private readonly HttpClient _client = new HttpClient();
        /// <summary>
        /// Dir receives the build files matching these patterns. The constructor edits the config
        /// copy there, mono-service keeps its lock file there, and PrintTest is pointed at it.
        /// </summary>
        public readonly string Dir = Hosts.CopyBuild("*.dll", "*.exe", "*.config", "*.html");
        /// <summary>
        /// The port is also written into the config as ListenerPort, so Url and the service agree.
        /// The trailing slash lets Get and Post append api/ directly.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + Hosts.FreePort() + "/";
        /// <summary>
        /// A new GUID-named folder for each fixture means no report.pdf from an earlier run exists,
        /// so the first save in the file test gets the plain name.
        /// </summary>
        public readonly string PdfFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aps-pdf-" + Guid.NewGuid().ToString("N"))).FullName;

        public ApiFixture() : this(false, null)
        {
        }

        /// <summary>
        /// Derived fixtures pass printQueue and a connection string, while the default constructor
        /// runs with the queue off. bool.ToString gives True or False, which is upper-cased here to
        /// TRUE or FALSE.
        /// </summary>
        protected ApiFixture(bool printQueue, string queueConnectionString)
        {
            string config = Path.Combine(Dir, "ATLASPrintService.exe.config");
            Hosts.SetAppSettings(config, "ListenerPort", new Uri(Url).Port.ToString(), "ENABLE_PRINT_QUEUE", printQueue.ToString().ToUpper(),
                "APP_SERVICE_MGMT_URL", _server.Url, "APP_SERVICE_AUTH_URL", _server.Url, "DefaultPrinter", "APS_Test_Printer", "Default_PDF_Directory", PdfFolder);
            if (queueConnectionString != null)
                File.WriteAllText(config, File.ReadAllText(config).Replace("Data Source=127.0.0.1,14330;", queueConnectionString));
            // Run through a copy of mono named after the service, so that its process has the service's name.
            File.Copy("/usr/bin/mono-sgen", Path.Combine(Dir, "ATLASPrintService"));
            // -l names the lock file that Dispose later reads the process id from, and -d makes
            // Dir the service's working folder.
            Hosts.Mono(Dir, Path.Combine(Dir, "ATLASPrintService"), $"/usr/lib/mono/4.5/mono-service.exe -l:{Dir}/aps.lock -d:{Dir} -m:ATLASPrintService ATLASPrintService.exe");
            // The service counts as ready only once IsAlive reports success. The 60 passed to
            // WaitFor bounds startup time; past it the fixture fails, and with it every test in
            // the class.
            Assert.True(Hosts.WaitFor(() => (bool)Get("print/IsAlive")["isSuccessfull"], 60));
        }

        public JObject Get(string path)
        {
            // GetStringAsync throws on a non-success HTTP status, so Get suits only calls expected
            // to succeed. Result blocks the test until the reply arrives.
            return JObject.Parse(_client.GetStringAsync(Url + "api/" + path).Result);
        }

        public JObject Post(string path, JToken body)
        {
            // Unlike Get, this parses the body whatever the HTTP status, which lets tests read
            // StatusCode and errorDetail from failed calls.
            var response = _client.PostAsync(Url + "api/" + path, new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public JObject Set(string key, string value)
        {
            // The change goes through the service's own API and outlives the test, because the
            // fixture is shared, so callers restore the old value.
            return Post("services/ChangeSPSDefault", new JObject { ["Key"] = key, ["Value"] = value });
        }

        public JObject Print(int requestType, object content, int contentType = 0, string printer = "APS_Test_Printer", JObject more = null)
        {
            // JToken.FromObject turns a string into a JSON string. A null printer becomes a JSON
            // null PrinterName, which the tests use to reach the default-printer path.
            var data = new JObject { ["PrinterName"] = printer, ["printContent"] = JToken.FromObject(content), ["printContentType"] = contentType };
            // more adds fields such as PageFooter, IsAsyncPrint or DocumentPaperSize to the
            // request data.
            data.Merge(more ?? new JObject());
            return Post("print/Print", new JObject { ["RequestType"] = requestType, ["RequestData"] = data });
        }

        /// <summary>Runs the action and returns the text of the job it lands in the printer's folder.</summary>
        public string NewJob(Action action)
        {
            // Only a file absent from this baseline counts as the call's job, so leftover jobs
            // from earlier tests are ignored.
            var before = Directory.GetFiles(JobFolder);
            action();
            string job = null;
            Assert.True(Hosts.WaitFor(() => (job = Directory.GetFiles(JobFolder).Except(before).FirstOrDefault()) != null, 20), "no job landed");
            // The file can appear before its content is written. This waits briefly for it to be
            // non-empty, but the result is not asserted, so a job that stays empty is read as
            // empty text.
            Hosts.WaitFor(() => new FileInfo(job).Length > 0, 5);
            // ISO-8859-1 maps each byte to exactly one char, so binary parts keep their length and
            // the PostScript text stays searchable.
            return File.ReadAllText(job, Encoding.GetEncoding("ISO-8859-1"));
        }

        public static string Pdf(JObject response)
        {
            // The same one-byte-per-char decoding lets tests search the PDF for text operators
            // such as (Hello Printer) Tj.
            return Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String((string)response["responseData"]["base64stringPDF"]));
        }

        public void Dispose()
        {
            // The lock file holds the service's process id, and kill sends it the default
            // termination signal.
            Process.Start("kill", File.ReadAllText(Path.Combine(Dir, "aps.lock")).Trim()).WaitForExit();
            // The wait ends when the lock file is gone, which is taken as the end of shutdown. The
            // management server is stopped only after that, so the service never loses it while
            // still running.
            Hosts.WaitFor(() => !File.Exists(Path.Combine(Dir, "aps.lock")), 40);
            _server.Dispose();
        }
    }

    public class ApiTests : IClassFixture<ApiFixture>
    {
        private readonly ApiFixture _api;
        private const string Html = "<html><body><p>Hello Printer</p></body></html>";

        public ApiTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void IsAliveAnswers()
        {
            Assert.True((bool)_api.Get("print/IsAlive")["isSuccessfull"]);
        }

        [Fact]
        public void GetPrintersListsTheVirtualPrinterFirstThenTheInstalledOnes()
        {
            var printers = _api.Get("print/GetPrinters")["responseData"]["printers"].Select(p => (string)p).ToList();
            // The virtual save-as-PDF printer is expected at index 0, ahead of the installed
            // printers.
            Assert.Equal("Dorlafen Save as PDF", printers[0]);
            Assert.Contains("APS_Test_Printer", printers);
        }

        [Fact]
        public void GetFilteredPrintersWrapsTheFilterInTheConfiguredStrings()
        {
            // The body is the JSON string "test". With no prefix configured it matches
            // APS_Test_Printer, so the match must ignore case.
            Assert.Equal(new[] { "APS_Test_Printer" }, _api.Post("print/GetFilteredPrinters", "test")["responseData"]["printers"].Select(p => (string)p));
            _api.Set("PREPEND_FILTER_PRINTER_STRING", "APS_");
            try
            {
                Assert.Equal(new[] { "APS_Test_Printer" }, _api.Post("print/GetFilteredPrinters", "test")["responseData"]["printers"].Select(p => (string)p));
                // With APS_ prepended, "test" still finds APS_Test_Printer, but "Save" no longer
                // finds the virtual printer.
                Assert.Empty(_api.Post("print/GetFilteredPrinters", "Save")["responseData"]["printers"]);
            }
            finally
            {
                _api.Set("PREPEND_FILTER_PRINTER_STRING", "");
            }
        }

        [Fact]
        public void PrintSendsHtmlToThePrinter()
        {
            JObject response = null;
            // response is set inside the action, so the request runs after NewJob has taken its
            // baseline.
            string job = _api.NewJob(() => response = _api.Print(0, Html));
            Assert.Equal("Print Successful", (string)response["statusMessage"]);
            Assert.StartsWith("%!PS", job);
        }

        [Fact]
        public void GeneratePdfReturnsThePdfWithTheHtmlTextAndPageNumbersWhenAFooterIsAsked()
        {
            // RequestType 2 returns the PDF as base64 instead of printing. A one-page document
            // without PageFooter must carry no "n of 1" page number.
            string pdf = ApiFixture.Pdf(_api.Print(2, Html));
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains("(Hello Printer) Tj", pdf);
            Assert.DoesNotContain(" of 1)", pdf);

            // 80 paragraphs overflow one page, so with a footer the page tree counts 2 pages, each
            // numbered "1 of 2" and "2 of 2".
            string longHtml = "<html><body>" + string.Concat(Enumerable.Range(1, 80).Select(i => "<p>line " + i + "</p>")) + "</body></html>";
            pdf = ApiFixture.Pdf(_api.Print(2, longHtml, more: new JObject { ["PageFooter"] = "footer" }));
            Assert.Contains("/Count 2", pdf);
            Assert.Contains("(line 80) Tj", pdf);
            Assert.Contains("(1 of 2) Tj", pdf);
            Assert.Contains("(2 of 2) Tj", pdf);
        }

        [Fact]
        public void PrintToFileSavesToThePdfFolderAndKeepsOrOverwritesAnExistingFile()
        {
            var first = _api.Print(1, Html, more: new JObject { ["PrintFileName"] = "report" });
            Assert.Equal(Path.Combine(_api.PdfFolder, "report.pdf"), (string)first["responseData"]["PDFName"]);
            Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(_api.PdfFolder, "report.pdf")));

            // report.pdf now exists and overwrite is off, so the second save gets report_ followed
            // by 8 digits, an underscore and 9 digits.
            var second = _api.Print(1, Html, printer: "Dorlafen Save as PDF", more: new JObject { ["PrintFileName"] = "report" });
            Assert.Matches("report_\\d{8}_\\d{9}\\.pdf$", (string)second["responseData"]["PDFName"]);

            _api.Set("OVERWRITE_SAVED_FILE", "TRUE");
            try
            {
                Assert.Equal(Path.Combine(_api.PdfFolder, "report.pdf"), (string)_api.Print(1, Html, more: new JObject { ["PrintFileName"] = "report" })["responseData"]["PDFName"]);
            }
            finally
            {
                _api.Set("OVERWRITE_SAVED_FILE", "FALSE");
            }
            // Without PrintFileName, the name is made of digits only: 8 digits, an underscore and
            // 9 digits.
            Assert.Matches("\\d{8}_\\d{6}\\d{3}\\.pdf$", (string)_api.Print(1, Html)["responseData"]["PDFName"]);

            // A print to the default printer saves the file when the default is the virtual printer.
            _api.Set("DefaultPrinter", "Dorlafen Save as PDF");
            try
            {
                Assert.Equal("File saved sucessfully", (string)_api.Print(0, Html, printer: null, more: new JObject { ["IsDefaultPrinter"] = true })["statusMessage"]);
            }
            finally
            {
                _api.Set("DefaultPrinter", "APS_Test_Printer");
            }
        }

        [Fact]
        public void ThePaperSizeAndThePageSelectionReachThePrintedJob()
        {
            string a3 = _api.NewJob(() => _api.Print(0, Html, more: new JObject { ["DocumentPaperSize"] = "A3", ["DocumentPaperSource"] = "Manual Feed" }));
            string a4 = _api.NewJob(() => _api.Print(0, Html, more: new JObject { ["DocumentPaperSize"] = "A4", ["DocumentPaperSource"] = "Cassette" }));
            // DocumentMedia gives the sheet in points: A3, 297 x 420 mm, is 842 x 1190, and A4,
            // 210 x 297 mm, is 595 x 842.
            Assert.Contains("%%DocumentMedia: A3 842 1190", a3);
            Assert.Contains("%%DocumentMedia: A4 595 842", a4);
            // 8.5 x 11 inches at 72 points per inch is 612 x 792.
            Assert.Contains(" 612 792", _api.NewJob(() => _api.Print(0, Html, more: new JObject { ["DocumentPaperSize"] = "8.5x11" })));

            // 250 lines flow over five pages.
            string fivePages = "<html><body>" + string.Concat(Enumerable.Range(1, 250).Select(i => $"<p>Line {i}</p>")) + "</body></html>";
            // With DocumentPrintRange PAGES, "1,3-4" picks pages 1, 3 and 4, giving a 3-page job.
            // Without it, the same SelectedPages is ignored and all 5 pages print.
            string selected = _api.NewJob(() => _api.Print(0, fivePages, more: new JObject { ["DocumentPrintRange"] = "PAGES", ["SelectedPages"] = "1,3-4" }));
            string all = _api.NewJob(() => _api.Print(0, fivePages, more: new JObject { ["SelectedPages"] = "1,3-4" }));
            Assert.Contains("%%Pages: 3", selected);
            Assert.Contains("%%Pages: 5", all);
        }

        [Fact]
        public void PrintSendsBase64PdfAndPlainTextContent()
        {
            // Decoding and re-encoding the generated PDF yields a valid base64 PDF to send with
            // printContentType 1. Type 2 then checks that plain text is rendered into a PDF.
            string pdf = Convert.ToBase64String(Convert.FromBase64String((string)_api.Print(2, Html)["responseData"]["base64stringPDF"]));
            // The assertion runs inside the action, so a failed print fails at once instead of
            // after NewJob's wait.
            Assert.StartsWith("%!PS", _api.NewJob(() => Assert.True((bool)_api.Print(0, pdf, contentType: 1)["isSuccessfull"])));
            Assert.Contains("(Plain label text) Tj", ApiFixture.Pdf(_api.Print(2, "Plain label text", contentType: 2)));
        }

        [Fact]
        public void HeaderAndFooterArePrinted()
        {
            string plain = _api.NewJob(() => _api.Print(0, Html));
            string withHeader = _api.NewJob(() => _api.Print(0, Html, more: new JObject { ["Header"] = "HEADER", ["PageFooter"] = "FOOTER" }));
            // Only job sizes are compared: the job with a header and footer must be longer than
            // the plain one.
            Assert.True(withHeader.Length > plain.Length);
        }

        [Fact]
        public void RawPrintLabelSendsTheDecodedLabelTextUnchanged()
        {
            // The raw command carries &amp;. The expected job has & in its place and is otherwise
            // exactly the command, so the service decodes the entity and adds nothing.
            Func<string, JObject> label = printer => _api.Post("print/RawPrintLabel", new JObject { ["RequestData"] = new JObject { ["PrinterName"] = printer, ["RawCommand"] = "^XA^FO50,50^FDA &amp; B^FS^XZ" } });
            string job = _api.NewJob(() => Assert.True((bool)label("APS_Test_Printer")["isSuccessfull"]));
            Assert.Equal("^XA^FO50,50^FDA & B^FS^XZ", job);
            // An unknown printer is reported as a failure in the reply body, and no job is awaited
            // for it.
            Assert.False((bool)label("No_Such_Printer")["isSuccessfull"]);
        }

        [Fact]
        public void PrintTestPrintsTheShippedSamplePage()
        {
            JObject response = null;
            // The body is one JSON string holding the printer name and a folder, joined by a
            // semicolon. The folder is Dir, which holds the copied build including its .html
            // files.
            _api.NewJob(() => response = _api.Post("print/PrintTest", "APS_Test_Printer;" + _api.Dir));
            Assert.Equal("Print Successful", (string)response["statusMessage"]);
        }

        [Fact]
        public void ChangeSpsDefaultWritesTheConfigThatGetSpsDefaultsReads()
        {
            string folder = Directory.CreateDirectory(Path.Combine(_api.PdfFolder, "other")).FullName;
            try
            {
                Assert.True((bool)_api.Set("Default_PDF_Directory", folder)["isSuccessfull"]);
                // GetSPSDefaults returns Key/Value pairs, and the config file in Dir must contain
                // the new folder, so the change has to reach the file on disk.
                var defaults = _api.Get("services/GetSPSDefaults")["responseData"];
                Assert.Equal(folder, (string)defaults.First(d => (string)d["Key"] == "Default_PDF_Directory")["Value"]);
                Assert.Equal("APS_Test_Printer", (string)defaults.First(d => (string)d["Key"] == "DefaultPrinter")["Value"]);
                Assert.Contains(folder, File.ReadAllText(Path.Combine(_api.Dir, "ATLASPrintService.exe.config")));
            }
            finally
            {
                _api.Set("Default_PDF_Directory", _api.PdfFolder);
            }
        }

        [Fact]
        public void ChangeSpsDefaultRefusesAnEmptyKeyAndAFolderWithoutWriteAccess()
        {
            // A blank key is refused with StatusCode 500 in the reply body.
            var empty = _api.Set(" ", "x");
            Assert.Equal(500, (int)empty["StatusCode"]);
            Assert.StartsWith("No valid SPS Default", (string)empty["statusMessage"]);

            // /sys exists but is not writable, which gives SP_ERR_012. A folder that does not
            // exist gives the generic message instead. After both, Default_PDF_Directory still
            // holds PdfFolder.
            var denied = _api.Set("Default_PDF_Directory", "/sys");
            Assert.Equal("SP_ERR_012", (string)denied["errorDetail"]["errorCode"]);

            var missing = _api.Set("Default_PDF_Directory", "/nonexistent/folder");
            Assert.StartsWith("Error occured while changing SPS Default value", (string)missing["statusMessage"]);
            Assert.Equal(_api.PdfFolder, (string)_api.Get("services/GetSPSDefaults")["responseData"].First(d => (string)d["Key"] == "Default_PDF_Directory")["Value"]);
        }

        [Fact]
        public void FailuresComeBackWithTheirErrorCodes()
        {
            // Expected codes: 002 for empty content, 003 for malformed HTML, 004 for bad base64,
            // 013 for a save folder that does not exist, 012 for one without write access, and 007
            // for an unknown printer. IsAsyncPrint must not change the code.
            Assert.Equal("SP_ERR_002", (string)_api.Print(0, "")["errorDetail"]["errorCode"]);
            Assert.Equal("SP_ERR_003", (string)_api.Print(0, "<html><body><p>bad</b></body></html>")["errorDetail"]["errorCode"]);
            Assert.Equal("SP_ERR_004", (string)_api.Print(0, "not base64!", contentType: 1)["errorDetail"]["errorCode"]);
            Assert.Equal("SP_ERR_013", (string)_api.Print(1, Html, more: new JObject { ["PrintFileName"] = "/nonexistent/x" })["errorDetail"]["errorCode"]);
            Assert.Equal("SP_ERR_012", (string)_api.Print(1, Html, more: new JObject { ["PrintFileName"] = "/sys/x" })["errorDetail"]["errorCode"]);
            Assert.Equal("SP_ERR_013", (string)_api.Print(1, Html, more: new JObject { ["PrintFileName"] = "/nonexistent/x", ["IsAsyncPrint"] = true })["errorDetail"]["errorCode"]);
            Assert.Equal("SP_ERR_007", (string)_api.Print(0, Html, printer: "No_Such_Printer")["errorDetail"]["errorCode"]);
            Assert.Equal("SP_ERR_007", (string)_api.Print(0, Html, printer: "No_Such_Printer", more: new JObject { ["IsAsyncPrint"] = true })["errorDetail"]["errorCode"]);

            // With DefaultPrinter empty, a request without a printer gives SP_ERR_006. With a
            // default that names no installed printer, it gives SP_ERR_007, the same as a named
            // unknown printer.
            _api.Set("DefaultPrinter", "");
            try
            {
                Assert.Equal("SP_ERR_006", (string)_api.Print(0, Html, printer: null)["errorDetail"]["errorCode"]);
                _api.Set("DefaultPrinter", "No_Such_Printer");
                Assert.Equal("SP_ERR_007", (string)_api.Print(0, Html, printer: null)["errorDetail"]["errorCode"]);
            }
            finally
            {
                _api.Set("DefaultPrinter", "APS_Test_Printer");
            }
        }
    }
}
