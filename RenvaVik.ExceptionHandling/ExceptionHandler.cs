/*
 * Turns any exception into an error-code string read from the embedded RenvaVikErrorCodes
 * resources, logs it through the injected ILogger, and returns it to the caller. HandleException
 * first works out a lookup key, starting from the exception's runtime type name and then
 * overriding it with fixed keys when the message contains known markers. It then searches the
 * current culture's resource set for that key and falls back to the generic Exception code when
 * nothing matches.
 */
using RenvaVik.Common.Interfaces;
using RenvaVik.ExceptionHandling.Resources;
using Brividor.Management.Shared.Interfaces;
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace RenvaVik.ExceptionHandling
{
    public class ExceptionHandler : IExceptionHandler
    {
        private ILogger _logger;

        [ExcludeFromCodeCoverage]
        public ExceptionHandler(ILogger logger)
        {
            this._logger = logger;
        }

        [ExcludeFromCodeCoverage]
        public string HandleException(Exception exp)
        {
            string strErrorCode = string.Empty;

            // The key starts as the simple type name without namespace, e.g. "FormatException" for
            // a System.FormatException.
            string exceptionType = exp.GetType().Name;
            if (exceptionType.Equals("FormatException") && exp.Message.Contains("HTML"))
            {
                exceptionType = "InvalidHTMLFormat";
            }

            if (exceptionType.Equals("PDFException"))
            {
                exceptionType = "FormatException";
            }

            // These message checks run in sequence and each overwrites the key, so the last marker
            // found wins over the type name and over earlier markers, e.g. a message with both
            // "DefaultPrinter" and "PrintQueueError" ends as "PrintQueueError".
            if (exp.Message.Contains("DefaultPrinter"))
            {
                exceptionType = "InvalidDefaultPrinter";
            }

            if (exp.Message.Contains("InvalidPrinterException"))
            {
                exceptionType = "InvalidPrinterException";
            }

            if (exp.Message.Contains("NoDatatoPrint"))
            {
                exceptionType = "NoDataFound";
            }

            if (exp.Message.Contains("PDFConversionError"))
            {
                exceptionType = "PDFConversionError";
            }

            if (exp.Message.Contains("PrintQueueError"))
            {
                exceptionType = "PrintQueueError";
            }

            if (exp.Message.Contains("DefaultDirectoryError"))
            {
                exceptionType = "DefaultDirectoryError";
            }

            if (exp.Message.Contains("DefaultDirectoryAccessError"))
            {
                exceptionType = "DefaultDirectoryAccessError";
            }

            if (exp.Message.Contains("PDFSaveDirectorySearchError"))
            {
                exceptionType = "PDFSaveDirectorySearchError";
            }

            if (exp.Message.Contains("PDFSaveDirectoryAccessError"))
            {
                exceptionType = "PDFSaveDirectoryAccessError";
            }

            ResourceManager rm = new ResourceManager("RenvaVik.ExceptionHandling.Resources.RenvaVikErrorCodes", this.GetType().Assembly);
            // Passing true for both flags loads the set if needed and falls back to parent
            // cultures, so keys from the neutral resources are found too; keys are compared
            // ignoring case.
            var result = rm.GetResourceSet(CultureInfo.CurrentCulture, true, true)
                        .OfType<DictionaryEntry>()
                        .FirstOrDefault(dictionaryEntry => dictionaryEntry.Key.ToString().Equals(exceptionType, StringComparison.OrdinalIgnoreCase));
            // DictionaryEntry is a struct, so with no match FirstOrDefault yields a default entry
            // whose Key is null.
            if (result.Key == null)
            {
                strErrorCode = RenvaVikErrorCodes.Exception;
            }
            else
            {
                strErrorCode = result.Value.ToString();
            }
            // The code is logged with the exception details before it is returned.
            this._logger.Error(exp, string.Format("Error Code: {0}", strErrorCode));
            return strErrorCode;
        }
    }
}
