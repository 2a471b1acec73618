/*
 * Declares the print-queue worker contract and the PrintStatus values that PrintQueue casts to int
 * when it fetches and updates stored requests.
 */
using System.Threading;

namespace RenvaVik.Parser.PrintQueue
{
    public interface IPrintQueue 
    {
        void DoWork(CancellationToken token);
        void ProcessingQueue(CancellationToken token);
        void ProcessPrintQueue(CancellationToken token);
        int RetriveDBPrintQueue();
    }

    enum PrintStatus
    {
        Queued,
        InProcess,
        Printed,
        Error
    }
}
