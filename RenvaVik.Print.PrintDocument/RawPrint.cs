/*
 * Prints raw label data through the lp command. The printer name goes quoted into the arguments,
 * and the command text is written to lp's standard input as UTF-8. A nonzero exit code becomes an
 * InvalidOperationException holding lp's trimmed error output; on success, lp's output is appended
 * to the returned message.
 */
using System;
using System.Diagnostics;
using System.Text;
using RenvaVik.Common.Interfaces;

namespace RenvaVik.Print.PrintDocument
{
    /// <summary>
    /// Sends label commands unchanged to a printer as a raw job through the system spooler.
    /// </summary>
    public class RawPrint : IRawPrint
    {
        public string SendZPLToPrinter(string printerName, string zplCommand)
        {
            // -o raw asks CUPS to pass the bytes to the printer unfiltered; -t names the job
            // Label.
            ProcessStartInfo startInfo = new ProcessStartInfo("lp", "-d \"" + printerName + "\" -o raw -t Label")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process spooler = Process.Start(startInfo))
            {
                byte[] data = Encoding.UTF8.GetBytes(zplCommand);
                spooler.StandardInput.BaseStream.Write(data, 0, data.Length);
                // Closing standard input marks the end of the data, which lp waits for before it
                // submits the job and exits.
                spooler.StandardInput.Close();
                string output = spooler.StandardOutput.ReadToEnd();
                string error = spooler.StandardError.ReadToEnd();
                spooler.WaitForExit();
                if (spooler.ExitCode != 0)
                {
                    throw new InvalidOperationException(error.Trim());
                }
                return "Label sent to printer successfully. " + output.Trim();
            }
        }

        public void Dispose()
        {
        }
    }
}
