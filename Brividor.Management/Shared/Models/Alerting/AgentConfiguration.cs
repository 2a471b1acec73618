/*
 * Groups an agent's name, management and authentication URLs, SSL flag and credentials. One
 * constructor copies these from a ClientConfiguration and builds a new ClientCredential carrying
 * the given agent id. The other takes bare URLs and a name, sets ForceSSL to false and leaves
 * Credentials null until it is assigned. The Credentials setter replaces the reference under a
 * per-instance lock created by either constructor.
 */
using Brividor.Management.Shared.Models.ManagedService;
using System;

namespace Brividor.Management.Shared.Models.Alerting
{
    public class AgentConfiguration
    {
        private object myLock;
        private ClientCredential _credentials = null;

        public AgentConfiguration(int agent_id, ClientConfiguration client)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            AgentName = client.ServiceName;
            myLock = new object();
            ForceSSL = client.ForceSSL;
            ManagementURL = client.ManagementURL;
            AuthenticationURL = client.AuthenticationURL;

            // Builds a separate credential object, so later property changes on client.Credentials
            // do not reach it. A null client.Credentials throws NullReferenceException here.
            _credentials = new ClientCredential()
            {
                Id = agent_id,
                EncryptionKey = client.Credentials.EncryptionKey,
                OAuthClientId = client.Credentials.OAuthClientId,
                OAuthClientSecret = client.Credentials.OAuthClientSecret,
                UniqueKey = client.Credentials.UniqueKey
            };
        }

        public AgentConfiguration(String url, String agentName, String auth_url)
        {
            // Whitespace-only strings count as missing, and each ArgumentNullException names the
            // parameter that failed.
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentNullException("url");
            }
            if (string.IsNullOrWhiteSpace(auth_url))
            {
                throw new ArgumentNullException("auth_url");
            }
            if (string.IsNullOrWhiteSpace(agentName))
            {
                throw new ArgumentNullException("agentName");
            }

            AgentName = agentName;
            myLock = new object();

            ForceSSL = false;

            ManagementURL = url;
            AuthenticationURL = auth_url;
        }

        public String AgentName { get; private set; }
        public String ManagementURL { get; private set; }
        public String AuthenticationURL { get; private set; }
        public bool ForceSSL { get; set; }

        public ClientCredential Credentials
        {
            get { return _credentials; }
            set
            {
                lock (myLock)
                {
                    _credentials = value;
                }
            }
        }
    }
}
