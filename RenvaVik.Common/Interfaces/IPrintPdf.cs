/*
 * Disposable contract for printing a document's bytes under a PrintConfiguration, returning a
 * string, and for listing available printers.
 */
using System;
using RenvaVik.Common.Models;

namespace RenvaVik.Common.Interfaces
{
    public interface IPrintPdf : IDisposable
    {
        String PrintPDFDocument(byte[] printContent, PrintConfiguration printConfig);

        Printers AvailablePrinters();
    }
}
