/*
 * Holds an error code and message as strings, carried as a Response's errorDetail.
 */
namespace RenvaVik.Common.Models
{
    public class ErrorData
    {
        public string errorCode { get; set; }

        public string errorMessage { get; set; }
    }
}
