/*
 * OAuth client id and secret for a managed service client, plus two byte-array keys.
 * ClientConfiguration.Credentials holds one of these.
 */
using System;

namespace Brividor.Management.Shared.Models.ManagedService
{
    public class ClientCredential 
    {
        public int Id { get; set; }
        public String OAuthClientId { get; set; }
        public String OAuthClientSecret { get; set; }
        public byte[] UniqueKey { get; set; }
        public byte[] EncryptionKey { get; set; }
    }
}
