/*
 * Tracing is switched on by the presence of a log file. DO_LOG is true only while that file
 * exists, and LISTENER writes to that same file for every trace source.
 */
using System.Diagnostics;
using System.IO;

namespace Atlas.IT.Instrumentation
{
	public class AgentTrace
	{
		private static string LOG_PATH = @"C:\ProgramData\Northbeam Software\Atlas.IT.Instrumentation.log";
		/// <summary>
		/// Get if trace DO log
		/// </summary>
		public static bool DO_LOG
		{
			get
			{
				if (!Directory.Exists(@"C:\ProgramData\Northbeam Software"))
					Directory.CreateDirectory(@"C:\ProgramData\Northbeam Software");
				return File.Exists(LOG_PATH);
			}
		}


		public static TextWriterTraceListener LISTENER = new TextWriterTraceListener(LOG_PATH);
	}
}
