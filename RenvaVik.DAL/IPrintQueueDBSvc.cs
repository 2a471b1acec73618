/*
 * Print-queue operations: enqueue request text, update a record's status, fetch one record by
 * status, and run a cleanup given a delay.
 */
namespace RenvaVik.DAL
{
    public interface IPrintQueueDBSvc
    {
        DBResponse SavePrintRequest(string printRequest);
        DBResponse UpdatePrintRequest(int recordId, int retryCount, int printStatus, int printSuccess, string errorMessage);
        QueuedPrintRequest FetchPrintRequest(int printStatus, int updatedPrintStatus);
        DBResponse CleanUpPrintRequest(int delayBeforeMovingToError);
    }
}
