/*
 * Holds a PDF as a base64 string plus its name, as print Response data.
 */
namespace RenvaVik.Common.Models
{
    public class PrintResponse
    {
        public string base64stringPDF { get; set; }
        public string PDFName { get; set; }
    }
}
