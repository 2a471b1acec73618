// Stand-in for Gnostice PDFOne (not served by any registry here). PDFDocument loads and saves PDF
// bytes; PDFPrinter prints the loaded document through System.Drawing.Printing with the
// PrinterSettings given in PrintOptions, one printed page per PDF page (only the SelectedPages when
// the print range is SomePages), raising AfterPrintPage, and PrintError on failure. It renders no PDF
// content (a renderer is not rebuilt): each printed page carries only the header and footer text
// added to the document. It checks no licence key, as the product runs without one in its trial mode.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Gnostice.PDFOne
{
    public enum StdType1Font { Helvetica, TimesRoman, Courier }

    public enum PDFHAlignment { Left, Center, Right }

    public enum PDFVAlignment { Top, Middle, Bottom }

    public class PDFFont
    {
        public PDFFont(StdType1Font font, float size)
        {
            Font = font;
            Size = size;
        }

        public StdType1Font Font { get; }
        public float Size { get; }
    }

    public class PDFDocument
    {
        private byte[] _data;

        public PDFDocument(string licenseKey) { }

        public string HeaderText { get; private set; }
        public string FooterText { get; private set; }

        /// <summary>The number of page objects in the loaded PDF.</summary>
        public int PageCount
        {
            get { return Regex.Matches(Encoding.GetEncoding("ISO-8859-1").GetString(_data), @"/Type\s*/Page(?![s\w])").Count; }
        }

        public void Load(byte[] data)
        {
            if (data == null || data.Length < 5 || Encoding.ASCII.GetString(data, 0, 5) != "%PDF-")
                throw new PDFException("Invalid PDF document");
            _data = data;
        }

        public void Save(string fileName)
        {
            if (_data == null)
                throw new PDFException("No document loaded");
            File.WriteAllBytes(fileName, _data);
        }

        public void Close()
        {
            _data = null;
        }

        public void AddHeaderText(string text, PDFFont font, PDFHAlignment hAlign, PDFVAlignment vAlign, string pageRange)
        {
            HeaderText = text;
        }

        public void AddFooterText(string text, PDFFont font, PDFHAlignment hAlign, PDFVAlignment vAlign, string pageRange)
        {
            FooterText = text;
        }
    }

    public class PDFException : Exception
    {
        public PDFException(string message) : base(message) { }
    }
}

namespace Gnostice.PDFOne.PDFPrinter
{
    public enum PrintScaleType { None, Fit, Reduce }

    public delegate void PrintErrorEventHandler(object sender, int pageNumber, Exception e);
    public delegate void RenderErrorEventHandler(object sender, int pageNum, Exception renderError, ref bool continueRendering);
    public delegate void AfterPrintPageEventHandler(object sender, int pageNumber, PrintPageEventArgs e);

    public class PrinterPreferences
    {
        public bool UseMetaFile { get; set; }
    }

    public class PDFPrinter : IDisposable
    {
        public PDFPrinter(string licenseKey)
        {
            Document = new PDFDocument(licenseKey);
        }

        public event PrintErrorEventHandler PrintError;
        public event RenderErrorEventHandler RenderError;
        public event AfterPrintPageEventHandler AfterPrintPage;

        public PDFDocument Document { get; }
        public PrinterSettings PrintOptions { get; set; } = new PrinterSettings();
        public PrinterPreferences Preferences { get; } = new PrinterPreferences();
        public string SelectedPages { get; set; }
        public bool AutoCenter { get; set; }
        public bool AutoRotate { get; set; }
        public PrintScaleType PageScaleType { get; set; }

        public void LoadDocument(byte[] data)
        {
            Document.Load(data);
        }

        public void CloseDocument()
        {
            Document.Close();
        }

        public void Print()
        {
            int page = 0, printed = 0;
            try
            {
                List<int> pages = PagesToPrint(Document.PageCount);
                using (var document = new PrintDocument { PrinterSettings = PrintOptions, DocumentName = "PDF document" })
                {
                    document.DefaultPageSettings = PrintOptions.DefaultPageSettings;
                    document.PrintPage += (sender, e) =>
                    {
                        page = pages[printed++];
                        using (var font = new Font(FontFamily.GenericSansSerif, 12))
                        {
                            if (Document.HeaderText != null)
                                e.Graphics.DrawString(Document.HeaderText, font, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Top);
                            if (Document.FooterText != null)
                                e.Graphics.DrawString(Document.FooterText, font, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Bottom);
                        }
                        e.HasMorePages = printed < pages.Count;
                        AfterPrintPage?.Invoke(this, page, e);
                    };
                    document.Print();
                }
            }
            catch (Exception ex)
            {
                PrintError?.Invoke(this, page, ex);
            }
        }

        /// <summary>With the print range SomePages, the page numbers listed in SelectedPages (such as
        /// "1,3-4") that the document has, in their order; else every page.</summary>
        private List<int> PagesToPrint(int count)
        {
            if (PrintOptions.PrintRange != PrintRange.SomePages || string.IsNullOrWhiteSpace(SelectedPages))
                return Enumerable.Range(1, count).ToList();
            var pages = new List<int>();
            foreach (string part in SelectedPages.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] range = part.Split('-');
                int first = int.Parse(range[0]), last = int.Parse(range[range.Length - 1]);
                for (int number = first; number <= last; number++)
                    if (number >= 1 && number <= count && !pages.Contains(number))
                        pages.Add(number);
            }
            return pages;
        }

        public void Dispose() { }
    }
}
