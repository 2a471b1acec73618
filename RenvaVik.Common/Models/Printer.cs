/*
 * Pairs a printer name with the integer noOfPrint; it is used as PrintConfiguration.printDetails.
 */
namespace RenvaVik.Common.Models
{
    public class Printer
    {
        public string printerName { get; set; }
        public int noOfPrint { get; set; }
    }
}
