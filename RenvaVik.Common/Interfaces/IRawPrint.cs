/*
 * Disposable contract that sends a ZPL command string to a named printer and returns a string.
 */
using System;

namespace RenvaVik.Common.Interfaces
{
    public interface IRawPrint : IDisposable
    {
        string SendZPLToPrinter(string printerName, string zplCommand);
    }
}
