// Stand-in for WebSupergoo ABCpdf 11 (not served by any registry here): a plain renderer, not an
// HTML engine. It lays the HTML's text out as lines inside Rect on pages of the MediaBox size, flows
// the rest over added pages through Chainable/AddImageToChain, writes AddText where it is asked
// and saves a valid PDF (Helvetica text). The HTML options, Rendering and Transform are kept but
// change nothing; it checks no licence key, as the product runs without one in its trial mode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace WebSupergoo.ABCpdf11
{
    public enum EngineType { Default, MSHTML, Gecko, Chrome }

    public enum MediaType { Print, Screen }

    public static class XSettings
    {
        public static bool InstallLicense(string license) { return true; }
    }

    public class XRect
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Right { get { return Left + Width; } }
        public double Top { get { return Bottom + Height; } }

        /// <summary>"left bottom right top"</summary>
        public string String
        {
            get { return string.Join(" ", new[] { Left, Bottom, Right, Top }.Select(v => v.ToString(CultureInfo.InvariantCulture))); }
            set
            {
                double[] v = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                Left = v[0]; Bottom = v[1]; Width = v[2] - v[0]; Height = v[3] - v[1];
            }
        }

        public void Move(double x, double y) { Left += x; Bottom += y; }
    }

    public class XTransform
    {
        public void Rotate(double angle, double anchorX, double anchorY) { }
        public void Translate(double x, double y) { }
        public void Magnify(double scaleX, double scaleY, double anchorX, double anchorY) { }
    }

    public class XRendering
    {
        public double DotsPerInch { get; set; } = 72;
    }

    public class XHtmlOptions
    {
        public EngineType Engine { get; set; }
        public int ImageQuality { get; set; }
        public bool AddLinks { get; set; }
        public bool TargetLinks { get; set; }
        public bool HostWebBrowser { get; set; }
        public bool UseScript { get; set; }
        public bool UseNoCache { get; set; }
        public MediaType Media { get; set; }
        public bool NoSnapRounding { get; set; }
        public int Timeout { get; set; } = 15000;
    }

    public class Doc : IDisposable
    {
        // The text's top sits at the top of Rect: its baseline is an ascent below it.
        private const double FontSize = 12, Ascent = 9, Leading = 14;

        private class PdfPage
        {
            public int Id;
            public XRect MediaBox;
            public List<string> Texts = new List<string>();
        }

        private readonly List<PdfPage> _pages = new List<PdfPage>();
        // The lines of each added HTML image still to be laid out, by the id that added them.
        private readonly Dictionary<int, Queue<string>> _chains = new Dictionary<int, Queue<string>>();
        private int _nextId = 1;
        private PdfPage _current;

        public XRect MediaBox { get; } = new XRect { Width = 612, Height = 792 };
        public XRect Rect { get; } = new XRect { Width = 612, Height = 792 };
        public XTransform Transform { get; } = new XTransform();
        public XRendering Rendering { get; } = new XRendering();
        public XHtmlOptions HtmlOptions { get; } = new XHtmlOptions();
        public bool TopDown { get; set; }
        public double HPos { get; set; }
        public double VPos { get; set; }

        public int PageCount { get { return _pages.Count; } }

        /// <summary>The id of the current page.</summary>
        public int Page
        {
            get { return CurrentPage().Id; }
            set { _current = _pages.First(p => p.Id == value); }
        }

        public int PageNumber
        {
            get { return _pages.IndexOf(CurrentPage()) + 1; }
            set { _current = _pages[value - 1]; }
        }

        public int AddPage()
        {
            var page = new PdfPage { Id = _nextId++, MediaBox = new XRect { String = MediaBox.String } };
            _pages.Add(page);
            _current = page;
            return page.Id;
        }

        public int AddImageHtml(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var text = new StringBuilder();
            AppendText(doc.DocumentNode, text);
            var lines = new Queue<string>();
            foreach (string line in text.ToString().Split('\n'))
            {
                string rest = string.Join(" ", line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries));
                if (rest.Length == 0)
                    continue;
                // Lines are cut at a fixed count of characters, Rect.Width / 6 (102 for the
                // default 612 points), even mid-word, whereas ABCpdf's HTML engine measures the
                // text and breaks between words.
                int perLine = Math.Max(1, (int)(Rect.Width / (FontSize * 0.5)));
                for (; rest.Length > perLine; rest = rest.Substring(perLine))
                    lines.Enqueue(rest.Substring(0, perLine));
                lines.Enqueue(rest);
            }
            int id = _nextId++;
            _chains[id] = lines;
            return AddImageToChain(id);
        }

        private static readonly string[] Blocks = { "p", "div", "br", "tr", "li", "h1", "h2", "h3", "h4", "h5", "h6", "table", "ul", "ol", "hr", "title" };

        private static void AppendText(HtmlNode node, StringBuilder text)
        {
            if (node.Name == "script" || node.Name == "style" || node.NodeType == HtmlNodeType.Comment)
                return;
            if (node.NodeType == HtmlNodeType.Text)
                text.Append(WebUtility.HtmlDecode(((HtmlTextNode)node).Text).Replace('\n', ' '));
            bool block = Blocks.Contains(node.Name);
            if (block) text.Append('\n');
            foreach (HtmlNode child in node.ChildNodes)
                AppendText(child, text);
            if (block) text.Append('\n');
            if (node.Name == "td" || node.Name == "th") text.Append(' ');
        }

        /// <summary>Lays as many of the chain's lines as fit in Rect on the current page; returns the new id.</summary>
        public int AddImageToChain(int id)
        {
            Queue<string> lines = _chains[id];
            _chains.Remove(id);
            PdfPage page = CurrentPage();
            double top = VisualTop(page), bottom = VisualBottom(page);
            for (double y = top - Ascent; lines.Count > 0 && y >= bottom; y -= Leading)
                page.Texts.Add(Text(Rect.Left, y, lines.Dequeue()));
            int next = _nextId++;
            _chains[next] = lines;
            return next;
        }

        public bool Chainable(int id)
        {
            return _chains.TryGetValue(id, out Queue<string> lines) && lines.Count > 0;
        }

        /// <summary>Writes the text inside Rect, placed by HPos (0 left, 1 right) and VPos (0 top, 1 bottom).</summary>
        public int AddText(string text)
        {
            PdfPage page = CurrentPage();
            double width = text.Length * FontSize * 0.5;
            double top = VisualTop(page), bottom = VisualBottom(page);
            double x = Rect.Left + HPos * Math.Max(0, Rect.Width - width);
            double y = top - Ascent - VPos * Math.Max(0, top - bottom - FontSize);
            page.Texts.Add(Text(x, y, text));
            return _nextId++;
        }

        /// <summary>
        /// Does nothing in this stub; in ABCpdf, Flatten merges the layers of the current page into
        /// one.
        /// </summary>
        public void Flatten() { }

        public void Clear()
        {
            _pages.Clear();
            _chains.Clear();
            _current = null;
        }

        public void Save(Stream stream)
        {
            if (_pages.Count == 0)
                AddPage();
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", _pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + _pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < _pages.Count; i++)
            {
                string content = string.Join("\n", _pages[i].Texts);
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [" + _pages[i].MediaBox.String + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + Latin1.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Latin1.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            byte[] bytes = Latin1.GetBytes(pdf.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() { Clear(); }

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private PdfPage CurrentPage()
        {
            if (_current == null)
                AddPage();
            return _current;
        }

        // With TopDown the y coordinates of Rect count down from the top of the page.
        private double VisualTop(PdfPage page)
        {
            return TopDown ? page.MediaBox.Top - Rect.Bottom : Rect.Top;
        }

        private double VisualBottom(PdfPage page)
        {
            return TopDown ? page.MediaBox.Top - Rect.Top : Rect.Bottom;
        }

        private static string Text(double x, double y, string text)
        {
            string escaped = new string(text.Select(c => c > 255 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            return string.Format(CultureInfo.InvariantCulture, "BT /F1 {0} Tf {1:0.##} {2:0.##} Td ({3}) Tj ET", FontSize, x, y, escaped);
        }
    }
}
