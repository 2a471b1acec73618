/*
 * Disposable contract that reads a PrintConfiguration and returns the converted document as a byte
 * array.
 */
using System;
using RenvaVik.Common.Models;

namespace RenvaVik.Common.Interfaces
{
    public interface IPdfConversion : IDisposable
    {
        byte[] ConvertToPdf(PrintConfiguration printConf);
    }
}
