using System;
using RenvaVik.Common.Resources;

namespace RenvaVik.Common.Models
{
    // To print doc, these are the params required
    public class PrintDoc
    {
        /// <summary>
        /// Content may be markup, base64 PDF or text, as printContentType says.
        /// </summary>
        public String printContent { get; set; }
        public ContentType printContentType { get; set; }
        public Printer printDetails { get; set; }
    }
}
