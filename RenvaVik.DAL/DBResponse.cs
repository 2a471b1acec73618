/*
 * Result types for stored-procedure calls: a success flag with message, a variant carrying an
 * object, and one queued print row.
 */
namespace RenvaVik.DAL
{
    public class DBResponse
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }
    }

    public class DBResponse<T> : DBResponse
    {
        public T ResponseObject { get; set; }
    }

    public class QueuedPrintRequest
    {
        public int Id { get; set; }
        public int RetryCount { get; set; }
        public string PrintRequest { get; set; }
    }
}
