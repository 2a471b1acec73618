/*
 * Contract that turns print work into Response envelopes: printing a configuration along with the
 * caller's root URL, listing printers, and sending a raw command to a named printer;
 * ValidateVirtualPrinter returns a request of the same type it receives.
 */
using System;
using RenvaVik.Common.Models;

namespace RenvaVik.Common.Interfaces
{
    public interface IRequestParser
    {
        Response<PrintResponse> processPrintRequest(Request<PrintConfiguration> printRequest, String CallerRootURL);
        Response<Printers> EnumeratePrinter();
        Response<PrintResponse> processRawPrint(String printerName, String rawCommand);
        Request<PrintConfiguration> ValidateVirtualPrinter(Request<PrintConfiguration> printConfig);
    }
}
