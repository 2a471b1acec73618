/*
 * Web API contract of the print service: liveness check, all or filtered printers, normal and raw
 * printing from a request, and a test print.
 */
using RenvaVik.Common.Models;

namespace RenvaVik.WebApi.Controller
{
    public interface IPrintController
    {
        Response<string> IsAlive();
        Response<Printers> GetPrinters();
        Response<Printers> GetFilteredPrinters(string FilterString);
        Response<PrintResponse> Print(Request<PrintConfiguration> printConfig);
        Response<PrintResponse> RawPrintLabel(Request<PrintConfiguration> printConfig);
        Response<PrintResponse> PrintTest(string printConfigValues);
    }
}
