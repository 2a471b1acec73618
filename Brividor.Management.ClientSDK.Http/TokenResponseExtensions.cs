using System;
using IdentityModel.Client;

namespace Brividor.Management.ClientSDK.Http
{
    internal static class TokenResponseExtensions
    {
        /// <summary>
        /// The token client answers a refused or failed request with an error response instead of
        /// throwing: the clients' logins throw here, so no call goes out without a token.
        /// </summary>
        public static TokenResponse ThrowIfError(this TokenResponse token)
        {
            if (token.IsError)
            {
                throw new Exception($"Auth login failed: {token.Error}", token.Exception);
            }
            return token;
        }
    }
}
