/*
 * Generic envelope pairing any payload with a RequestType; when unset, the type is Print.
 */
using RenvaVik.Common.Resources;

namespace RenvaVik.Common.Models
{
    public class Request<T>
    {
        public T RequestData { get; set; }

        public RequestType RequestType { get; set; }
    }
}
