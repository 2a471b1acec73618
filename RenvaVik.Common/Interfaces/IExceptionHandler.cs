/*
 * Contract that turns any Exception into a string result for its caller.
 */
using System;

namespace RenvaVik.Common.Interfaces
{
    public interface IExceptionHandler
    {
        string HandleException(Exception ex);
    }
}
