/*
 * Checks which coded message ExceptionHandler.HandleException returns for each kind of exception.
 * Plain exceptions are told apart by a keyword in their message, FormatException by whether its
 * message is "HTML", and SecurityException and IOException by their type. Two cases compare the
 * whole text and the rest only the code prefix, so the wording of most messages may change without
 * breaking the test.
 */
using System;
using System.IO;
using System.Security;
using RenvaVik.ExceptionHandling;
using Xunit;

namespace ATLASPrintService.Tests
{
    public class ExceptionHandlerTests
    {
        [Fact]
        public void EachMessageMapsToItsCodeFromTheResources()
        {
            // A fresh logger is enough; the test reads only the returned strings, not what is
            // logged.
            var handler = new ExceptionHandler(new RenvaVikLogging());

            Assert.Equal("SP_ERR_003: Invalid HTML format.", handler.HandleException(new FormatException("HTML")));
            // Any FormatException whose message is not "HTML", such as a base64 decoding failure,
            // is expected to fall to SP_ERR_004 rather than 003.
            Assert.StartsWith("SP_ERR_004: ", handler.HandleException(new FormatException("bad base64")));
            Assert.StartsWith("SP_ERR_002: ", handler.HandleException(new Exception("NoDatatoPrint")));
            Assert.StartsWith("SP_ERR_006: ", handler.HandleException(new Exception("DefaultPrinter missing")));
            Assert.StartsWith("SP_ERR_007: ", handler.HandleException(new Exception("InvalidPrinterException")));
            Assert.StartsWith("SP_ERR_005: ", handler.HandleException(new Exception("PDFConversionError")));
            Assert.StartsWith("SP_ERR_009: ", handler.HandleException(new Exception("PrintQueueError")));
            Assert.StartsWith("SP_ERR_010: ", handler.HandleException(new Exception("DefaultDirectoryError")));
            Assert.StartsWith("SP_ERR_011: ", handler.HandleException(new Exception("DefaultDirectoryAccessError")));
            Assert.StartsWith("SP_ERR_013: ", handler.HandleException(new Exception("PDFSaveDirectorySearchError")));
            Assert.Equal("SP_ERR_012: PDF directory does not have permission to save a file.", handler.HandleException(new Exception("PDFSaveDirectoryAccessError")));
            // These two are matched by type, not by message: "denied" and "anything else" hold
            // none of the keywords above, so only the exception class picks SP_ERR_008 or the
            // catch-all SP_ERR_001.
            Assert.StartsWith("SP_ERR_008: ", handler.HandleException(new SecurityException("denied")));
            Assert.StartsWith("SP_ERR_001: ", handler.HandleException(new IOException("anything else")));
        }
    }
}
