/*
 * Tests the print queue on two levels, both against SqlServer.exe, a small program that listens
 * like SQL Server and keeps the queue in queue.json. QueueTests prints through the service that
 * QueueFixture starts with one shared SqlServerProcess and reads the job states back from that
 * file. DalTests calls PrintQueueDBSvc directly in this process. It rewrites the test's own
 * configuration file and reloads its connection strings so that each test points at a dead port or
 * its own SqlServerProcess. Rows are numbered from 1 in save order, and a fetch that finds nothing
 * returns Id 0.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Configuration;
using Newtonsoft.Json.Linq;
using RenvaVik.Common.Configuration;
using RenvaVik.DAL;
using RenvaVik.ExceptionHandling;
using Xunit;

namespace ATLASPrintService.Tests
{
    /// <summary>The SQL Server stand-in, from its own copy, on a free port.</summary>
    public class SqlServerProcess : IDisposable
    {
        private readonly Process _process;
        public readonly string Dir = Hosts.CopyBuild("SqlServer.exe", "Newtonsoft.Json.dll");
        public readonly int Port = Hosts.FreePort();
        public readonly ConcurrentQueue<string> Output = new ConcurrentQueue<string>();

        public SqlServerProcess()
        {
            _process = Hosts.Mono(Dir, "mono", "SqlServer.exe " + Port, Output);
            Hosts.WaitFor(() => Output.Any(l => l.Contains("listening")), 20);
        }

        /// <summary>
        /// The comma form "host,port" is SQL Server's way of naming a port in Data Source.
        /// </summary>
        public string DataSource { get { return "Data Source=127.0.0.1," + Port + ";"; } }

        public JArray Rows()
        {
            string file = Path.Combine(Dir, "queue.json");
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }

    /// <summary>The service with its print queue on, against the SQL Server stand-in.</summary>
    public class QueueFixture : ApiFixture, IDisposable
    {
        public static readonly SqlServerProcess Sql = new SqlServerProcess();

        public QueueFixture() : base(true, Sql.DataSource)
        {
        }

        /// <summary>
        /// QueueFixture lists IDisposable again, so this public Dispose, not the base one it hides,
        /// is what xUnit calls; it stops the service before the database under it.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            Sql.Dispose();
        }
    }

    public class QueueTests : IClassFixture<QueueFixture>
    {
        private readonly QueueFixture _api;

        public QueueTests(QueueFixture api)
        {
            _api = api;
        }

        [Fact]
        public void QueuedJobsArePrintedOrRetriedUntilTheyFail()
        {
            JObject good = null;
            // The good job is sent inside NewJob, which also returns what was printed; it starts
            // with "%!PS", the mark of PostScript output.
            string job = _api.NewJob(() => good = _api.Print(0, "<html><body><p>Queued job</p></body></html>"));
            Assert.Equal("Queued Successfully", (string)good["statusMessage"]);
            Assert.StartsWith("%!PS", job);
            // Malformed HTML is accepted into the queue too; it only fails later when the queue
            // prints it.
            Assert.Equal("Queued Successfully", (string)_api.Print(0, "<html><body><p>bad</b></body></html>")["statusMessage"]);

            // Waits until both jobs have reached a final status, 2 or higher.
            Assert.True(Hosts.WaitFor(() => QueueFixture.Sql.Rows().Count(r => (int)r["PrintStatus"] >= 2) == 2, 30));
            JArray rows = QueueFixture.Sql.Rows();
            // Row 1 is the good job: status 2, printed after one attempt. Row 2 failed with status
            // 3 after its third attempt.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { (int)rows[0]["PrintStatus"], (int)rows[0]["RetryCount"], (int)rows[0]["PrintSuccess"] });
            Assert.Equal(new[] { 3, 3, 0 }, new[] { (int)rows[1]["PrintStatus"], (int)rows[1]["RetryCount"], (int)rows[1]["PrintSuccess"] });
            // The error stored on the failed row is the response JSON, whose errorDetail carries
            // the same code the exception handler gives for invalid HTML.
            Assert.Equal("SP_ERR_003", (string)JObject.Parse((string)rows[1]["ErrorMessage"])["errorDetail"]["errorCode"]);
            // The failing job was left InProcess after each attempt but the last.
            Assert.Equal(new[] { "PrintStatus=1", "PrintStatus=1", "PrintStatus=3" },
                QueueFixture.Sql.Output.Where(l => l.Contains("UpdatePrintRequest Id=2")).Select(l => l.Split(' ').First(p => p.StartsWith("PrintStatus"))).Select(p => p.TrimEnd(',')));
        }
    }

    /// <summary>The DAL in this process, against a SQL Server stand-in of its own.</summary>
    public class DalTests
    {
        private static void UseQueueAt(string dataSource)
        {
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string text = File.ReadAllText(config);
            File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(text, "Data Source=[^;]*;", dataSource));
            RefreshableConfigSystem.Install();
            // Makes ConfigurationManager read connectionStrings again from the rewritten file
            // instead of its cached copy.
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        [Fact]
        public void DbServiceReportsNoConnectionAndNoRowAffectedAsFailures()
        {
            var logger = new RenvaVikLogging();
            var queue = new PrintQueueDBSvc(logger, new DBService(logger));
            // Nothing listens on a fresh free port, so the save fails and the fetch finds no row
            // (Id 0).
            UseQueueAt("Data Source=127.0.0.1," + Hosts.FreePort() + ";");
            Assert.False(queue.SavePrintRequest("{}").IsSuccess);
            Assert.Equal(0, queue.FetchPrintRequest(0, 1).Id);

            using (var sql = new SqlServerProcess())
            {
                UseQueueAt(sql.DataSource);
                Assert.True(queue.SavePrintRequest("{}").IsSuccess);
                // Row 99 does not exist; an update that changes no row is reported as a failure.
                DBResponse missing = queue.UpdatePrintRequest(99, 1, 2, 1, "");
                Assert.False(missing.IsSuccess);
                Assert.Equal("No record affected", missing.Message);
            }
        }

        [Fact]
        public void CleanUpRequeuesRecentInProcessJobsAndFailsOldOnes()
        {
            var logger = new RenvaVikLogging();
            var queue = new PrintQueueDBSvc(logger, new DBService(logger));
            using (var sql = new SqlServerProcess())
            {
                UseQueueAt(sql.DataSource);
                queue.SavePrintRequest("first");
                queue.SavePrintRequest("second");
                // The first fetch returns the oldest row, "first", with Id 1 and no retries yet,
                // and marks it in process.
                QueuedPrintRequest fetched = queue.FetchPrintRequest(0, 1);
                Assert.Equal(new object[] { 1, 0, "first" }, new object[] { fetched.Id, fetched.RetryCount, fetched.PrintRequest });

                // With an hour's limit the row fetched a moment ago counts as recent and is set
                // back to status 0, so both rows are fetched again in order and a third fetch
                // finds none.
                Assert.True(queue.CleanUpPrintRequest(3600).IsSuccess);
                Assert.Equal(0, (int)sql.Rows()[0]["PrintStatus"]);
                Assert.Equal(1, queue.FetchPrintRequest(0, 1).Id);
                Assert.Equal(2, queue.FetchPrintRequest(0, 1).Id);
                Assert.Equal(0, queue.FetchPrintRequest(0, 1).Id);

                // A limit of -1 treats every in-process row as old and fails it. A second call
                // then changes no row and is reported as a failure.
                Assert.True(queue.CleanUpPrintRequest(-1).IsSuccess);
                Assert.All(sql.Rows(), r => Assert.Equal(3, (int)r["PrintStatus"]));
                Assert.False(queue.CleanUpPrintRequest(-1).IsSuccess);
            }
        }
    }
}
