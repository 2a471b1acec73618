namespace RenvaVik.Common.Models
{
    /// <summary>
    /// Common reply shape; errorDetail is meant for failures, responseData for success.
    /// </summary>
    public class Response<T>
    {
        public string statusMessage { get; set; }
        public bool isSuccessfull { get; set; }

        /// <summary>
        /// Http response code
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Print response data
        /// </summary>
        public T responseData { get; set; }

        public ErrorData errorDetail { get; set; }
    }
}
