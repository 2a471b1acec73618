/*
 * Generic queue models: PrintRequestQueue holds a pending request with the caller URL and an int
 * id, status and retry count, while PrintRequestQueueLog pairs a request with its Response and an
 * int status.
 */
using System;

namespace RenvaVik.Common.Models
{
    public class PrintRequestQueue<T>
    {
        public T PrintRequest { get; set; }
        public String CallerRootURL { get; set; }
        public int PrintRequestId { get; set; }
        public int PrintRequestStatus { get; set; }
        public int PrintRetryCount { get; set; }
    }

    public class PrintRequestQueueLog<T>
    {
        public Response<PrintResponse> PrintResponse { get; set; }
        public T PrintRequest { get; set; }
        public string CallerRootURL { get; set; }
        public int PrintStatus { get; set; }
    }
}
