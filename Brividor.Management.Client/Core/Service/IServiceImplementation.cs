using Atlas.IT.Instrumentation.Communication;
using Brividor.Management.ClientSDK.Http;
using System.ServiceModel;
using System.Threading;
using Brividor.Management.Shared.Models.Utils;
using Brividor.Management.Shared.Models.ManagedService;

namespace Brividor.Management.Client.Core.Service
{
    /// <summary>
    /// Interface for managed service
    /// </summary>
    public interface IServiceImplementation
    {
        /// <summary>
        /// Prepare service before executing
        /// Could be use as customer constructor but allow fail and cancellation
        /// </summary>
        /// <returns></returns>
        void Configure(ClientConfiguration config, InstrumentationHost instrumentation, CancellationToken token);
        /// <summary>
        /// Program main loop 
        /// Start task run thread and wait for cancellation or application request
        /// </summary>
        /// <returns></returns>
        void Start(ServiceRuntimeInfo runtime, CancellationToken token);
        /// <summary>
        /// Keep config safe on secretly.
        /// Client credentials is saved automatically if not already stored
        /// </summary>
        /// <param name="config"></param>
        void SaveServiceCredential(ClientConfiguration config, ClientCredential credentials, CancellationToken token);
        /// <summary>
        /// Remove stored credentails
        /// </summary>
        /// <param name="config"></param>
        void RemoveServiceCredential(ClientConfiguration config);
        /// <summary>
        /// Read global configuration  of service credentials
        /// </summary>
        /// <returns></returns>
        ClientCredential ReadServiceCredential(ClientConfiguration config);
    }
}
