/*
 * Request kinds: print, print to file or generate PDF; Print is 0.
 */
namespace RenvaVik.Common.Resources
{
    public enum RequestType
    {
        Print,
        PrintToFile,
        GeneratePDF
    }
}
