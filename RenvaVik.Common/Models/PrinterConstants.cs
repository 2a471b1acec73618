/*
 * Holds one constant virtual printer name; as a const, its value is copied into each caller at
 * compile time.
 */
namespace RenvaVik.Common.Models
{
    public class PrinterConstants
    {
        public const string SPSVirtualPrinter = "Dorlafen Save as PDF";
    }
}
