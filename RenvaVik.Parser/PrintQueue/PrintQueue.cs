/*
 * Runs a background loop that takes pending print requests from storage one at a time,
 * deserializes them into a static in-memory queue and sends each through IRequestParser with
 * retries. ProcessingQueue is the entry point: it first cleans up stale stored requests, then
 * starts DoWork on a long-running task. On each pass DoWork asks RetriveDBPrintQueue for one
 * stored request, and when one was enqueued ProcessPrintQueue drains the queue; otherwise the loop
 * sleeps. After every attempt the retry count, status and error text are written back through
 * IPrintQueueDBSvc. The request queue is static, so every PrintQueue instance shares it.
 */
using System;
using Brividor.Management.Shared.Interfaces;
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Resources;
using RenvaVik.Common.Models;
using RenvaVik.DAL;
using Newtonsoft.Json;
using System.Configuration;
using System.Collections;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;

namespace RenvaVik.Parser.PrintQueue
{
    public class PrintQueue : IPrintQueue
    {
        /// <summary>
        /// Static, so requests enqueued by any instance are drained by whichever worker dequeues
        /// them first; ConcurrentQueue keeps TryDequeue safe across threads.
        /// </summary>
        private static ConcurrentQueue<PrintRequestQueue<Request<PrintConfiguration>>> _printRequestQueue = new ConcurrentQueue<PrintRequestQueue<Request<PrintConfiguration>>>();
        private static ConcurrentQueue<PrintRequestQueueLog<Request<PrintConfiguration>>> _printResponseQueue = new ConcurrentQueue<PrintRequestQueueLog<Request<PrintConfiguration>>>();

        /// <summary>
        /// Read from appSettings when the instance is built; if the key is missing, the indexer
        /// returns null, ToString throws a NullReferenceException, and construction fails.
        /// </summary>
        private readonly int MAX_RETRY_COUNT = Convert.ToInt32(ConfigurationManager.AppSettings["PRINT_RETRY_COUNT"].ToString());
        /// <summary>
        /// Configured in seconds and converted to milliseconds for Thread.Sleep, so a setting of 5
        /// gives a 5000 ms pause between attempts.
        /// </summary>
        private readonly int DELAY_BETWEEN_RETRY = Convert.ToInt32(ConfigurationManager.AppSettings["DELAY_BETWEEN_RETRY"].ToString()) * 1000;
        /// <summary>
        /// Passed unchanged to CleanUpPrintRequest once, when ProcessingQueue starts.
        /// </summary>
        private readonly int DELAY_BEFORE_MOVING_TO_ERROR = Convert.ToInt32(ConfigurationManager.AppSettings["PRINT_WAIT_THRESHOLD_POST_RECOVERY"].ToString());
        /// <summary>
        /// Milliseconds slept by DoWork when nothing was fetched; zero or a negative value skips
        /// the sleep, so storage is polled again at once.
        /// </summary>
        private readonly int QUEUE_PAUSE_INTERVAL = Convert.ToInt32(ConfigurationManager.AppSettings["QUEUE_PAUSE_INTERVAL"].Trim());

        Task taskAPS;
        CancellationToken cancellationTokenAPS;

        private ILogger _logger;
        private IExceptionHandler _exceptionHandler;
        private IRequestParser _requestParser;
        private IPrintQueueDBSvc _printQueueDBSvc;

        public PrintQueue(ILogger logger, IRequestParser requestParser, IPrintQueueDBSvc printQueueDBSvc, IExceptionHandler exceptionHandler)
        {
            _logger = logger;
            _requestParser = requestParser;
            _printQueueDBSvc = printQueueDBSvc;
            _exceptionHandler = exceptionHandler;
        }
        /// <summary>
        /// Dequeues requests until the queue is empty or cancellation is requested. Each request
        /// gets attempts until it succeeds or its retry count reaches MAX_RETRY_COUNT, and the
        /// count includes attempts recorded earlier. Example: with a limit of 3 and a stored count
        /// of 1, attempts 2 and 3 run, each after a delay; if both fail, the second of them is
        /// stored as Error.
        /// </summary>
        public void ProcessPrintQueue(CancellationToken token)
        {
            while (_printRequestQueue.Count > 0 && !token.IsCancellationRequested)
            {
                try
                {
                    // TryDequeue below still guards the case where another worker empties the
                    // queue between this check and the dequeue.
                    if (_printRequestQueue.Count > 0)
                    {
                        PrintRequestQueue<Request<PrintConfiguration>> printRequest;
                        // One response object is reused for all attempts on a request, so its
                        // status carries over from the previous attempt.
                        PrintRequestQueueLog<Request<PrintConfiguration>> printResponse = new PrintRequestQueueLog<Request<PrintConfiguration>>();
                        if (_printRequestQueue.TryDequeue(out printRequest))
                        {
                            int PrintFlag = 0;
                            // A request whose stored count has already reached the limit is
                            // dequeued without any attempt and without a storage update.
                            while (PrintFlag == 0 && printRequest.PrintRetryCount < MAX_RETRY_COUNT)
                            {
                                printResponse.PrintRequest = printRequest.PrintRequest;
                                printResponse.CallerRootURL = printRequest.CallerRootURL;
                                string ErrorMessage = string.Empty;
                                try
                                {
                                    // The count is incremented before the attempt, so the value
                                    // written to storage includes this attempt. Only the first
                                    // attempt (count 1) runs without a delay.
                                    printRequest.PrintRetryCount++;
                                    if (printRequest.PrintRetryCount > 1)
                                    {
                                        Thread.Sleep(DELAY_BETWEEN_RETRY);
                                    }
                                    // Exceptions thrown while parsing or printing are caught below
                                    // and turned into the JSON error text that is stored with the
                                    // attempt.
                                    printResponse.PrintResponse = _requestParser.processPrintRequest(printRequest.PrintRequest, printRequest.CallerRootURL);

                                    if (printResponse.PrintResponse.isSuccessfull)
                                    {
                                        printResponse.PrintStatus = (int)PrintStatus.Printed;
                                        PrintFlag = 1;
                                    }
                                    else if (printResponse.PrintResponse.errorDetail != null)
                                    {
                                        // A failed response without errorDetail leaves
                                        // ErrorMessage empty for this attempt.
                                        ErrorMessage = printResponse.PrintResponse.errorDetail.errorMessage;
                                    }


                                }
                                catch (Exception printExceptionObject)
                                {
                                    ErrorMessage = FormatException(printExceptionObject);
                                }
                                
                                if (PrintFlag == 0)
                                {
                                    // InProcess keeps the request eligible for
                                    // RetriveDBPrintQueue, which fetches both Queued and InProcess
                                    // rows; Error marks the last allowed attempt.
                                    if (printRequest.PrintRetryCount < MAX_RETRY_COUNT)
                                    {
                                        printResponse.PrintStatus = (int)PrintStatus.InProcess;
                                    }
                                    else
                                    {
                                        printResponse.PrintStatus = (int)PrintStatus.Error;
                                    }
                                }

                                // Runs after every attempt, whether it succeeded or failed. If the
                                // update fails, the failure is only logged and the retry loop
                                // carries on.
                                DBResponse dbResponse = _printQueueDBSvc.UpdatePrintRequest(printRequest.PrintRequestId, printRequest.PrintRetryCount, printResponse.PrintStatus, PrintFlag, ErrorMessage);
                                if (!dbResponse.IsSuccess)
                                {
                                    _logger.Error($"Error during Updating Queue: {dbResponse.Message}");
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Catching here lets draining go on with the next request; this includes an
                    // exception thrown by FormatException, after which the current request is
                    // dropped without an update.
                    _logger.Error(ex, "Error during Processing Queue");
                }
            }
        }
        /// <summary>
        /// Stale stored requests are cleaned up synchronously before the worker starts. The token
        /// is kept in a field and captured by the task's lambda.
        /// </summary>
        public void ProcessingQueue(CancellationToken token)
        {
            CleanUpUnprocessedData(DELAY_BEFORE_MOVING_TO_ERROR);
            cancellationTokenAPS = token;
            // LongRunning suits a loop that blocks its thread with Thread.Sleep for its whole
            // life.
            taskAPS = new Task(() => DoWork(cancellationTokenAPS), cancellationTokenAPS, TaskCreationOptions.LongRunning);
            taskAPS.ConfigureAwait(false);
            taskAPS.Start();
        }
        public void DoWork(CancellationToken token)
        {
            // If the token is cancelled during this first second, Wait throws an
            // AggregateException, and the task ends without entering the loop.
            Task.Delay(TimeSpan.FromSeconds(1), token).Wait();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The condition short-circuits. RetriveDBPrintQueue runs on every pass and
                    // enqueues at most one request, so ProcessPrintQueue handles about one stored
                    // request per pass.
                    if (RetriveDBPrintQueue() > 0 && _printRequestQueue.Count > 0 && !token.IsCancellationRequested)
                    {
                        ProcessPrintQueue(token);
                    }
                    else if (QUEUE_PAUSE_INTERVAL > 0)
                    {
                        // The pause happens only when no request was fetched or the queue was
                        // already empty, so a backlog is worked through without waiting.
                        Thread.Sleep(QUEUE_PAUSE_INTERVAL);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error during Processing Queue");
                }
            }
        }

        /// <summary>
        /// Returns 1 when a stored request was fetched and enqueued. It returns 0 when none is
        /// pending or when fetching or deserializing throws; the error is logged and nothing is
        /// enqueued.
        /// </summary>
        public int RetriveDBPrintQueue()
        {
            int RetValue = 0;
            try
            {
                QueuedPrintRequest queuedPrintRequest = _printQueueDBSvc.FetchPrintRequest((int)PrintStatus.Queued, (int)PrintStatus.InProcess);
                if (queuedPrintRequest.PrintRequest != null)
                {
                    PrintRequestQueue<Request<PrintConfiguration>> queuedPrintRequestData;
                    // The stored request is JSON; the row's Id and RetryCount then replace
                    // whatever the JSON held, so the retry limit counts attempts across restarts.
                    queuedPrintRequestData = JsonConvert.DeserializeObject<PrintRequestQueue<Request<PrintConfiguration>>>(Convert.ToString(queuedPrintRequest.PrintRequest));
                    queuedPrintRequestData.PrintRequestId = queuedPrintRequest.Id;
                    queuedPrintRequestData.PrintRetryCount = queuedPrintRequest.RetryCount;
                    // Only the in-memory copy is marked InProcess here; the stored status changes
                    // on the first UpdatePrintRequest.
                    queuedPrintRequestData.PrintRequestStatus = (int)PrintStatus.InProcess;
                    _printRequestQueue.Enqueue(queuedPrintRequestData);
                    RetValue = 1;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error during Processing Queue");
            }
            return RetValue;
        }

        /// <summary>
        /// Expects the handler's text in the form "code: message". For example, "E01: Timeout:
        /// retry" gives code E01 and message Timeout, and the extra part is dropped. Text with no
        /// ": " yields a single element, so errStr[1] throws out of the caller's catch block.
        /// </summary>
        private string FormatException(Exception excep)
        {
            string[] errStr = _exceptionHandler.HandleException(excep).Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
            ErrorData errorData = new ErrorData();
            errorData.errorCode = errStr[0];
            errorData.errorMessage = errStr[1];
            Response<Printer> errorResponse = new Response<Printer>();
            errorResponse.StatusCode = 500;
            errorResponse.statusMessage = errStr[1];
            errorResponse.isSuccessfull = false;
            errorResponse.responseData = null;
            errorResponse.errorDetail = errorData;
            return JsonConvert.SerializeObject(errorResponse);
        }

        /// <summary>
        /// Runs once per ProcessingQueue call, before the worker task exists, so cleanup never
        /// overlaps with fetching.
        /// </summary>
        private void CleanUpUnprocessedData(int delayBeforeMovingToError)
        {
            _printQueueDBSvc.CleanUpPrintRequest(delayBeforeMovingToError);
        }


    }
}
