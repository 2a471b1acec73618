/*
 * Global Web API exception handler that turns an unhandled exception into a 500 response, using
 * the same Response envelope the controllers return. The text comes from the static
 * IExceptionHandler that a controller sets when it is first built.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using RenvaVik.Common.Models;
using RenvaVik.Common.Interfaces;

namespace RenvaVik.WebApi.Util
{
    public class RenvaVikExceptionHandler : ExceptionHandler
    {
        public static RenvaVik.Common.Interfaces.IExceptionHandler _exceptionHandler;
        /// <summary>
        /// Handles the exception.
        /// </summary>
        /// <param name="context">The context.</param>
        public override void Handle(ExceptionHandlerContext context)
        {
            // The handler's text is split at ": ", so "E01: Printer offline" gives the code E01
            // and the message Printer offline; only the first two pieces are used.
            string[] errorParts = _exceptionHandler.HandleException(context.Exception).Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
            ErrorData errDet = new ErrorData();
            errDet.errorCode = errorParts[0];
            errDet.errorMessage = errorParts[1];

            Response<Printer> resp = new Response<Printer>()
            {
                StatusCode = 500,
                statusMessage = errorParts[1],
                isSuccessfull = false,
                responseData = null,
                errorDetail = errDet
            };

            context.Result = new ResponseMessageResult(context.Request.CreateResponse<Response<Printer>>(HttpStatusCode.InternalServerError, resp));
        }

        public override bool ShouldHandle(ExceptionHandlerContext context)
        {
            return true;
        }
    }   
}
