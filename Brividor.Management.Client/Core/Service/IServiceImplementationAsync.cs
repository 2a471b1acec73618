using Brividor.Management.Shared.Models.ManagedService;
using System.Threading;
using System.Threading.Tasks;

namespace Brividor.Management.Client.Core.Service
{
    /// <summary>
    /// Interface for managed service
    /// </summary>
    public interface IServiceImplementationAsync
    {
        /// <summary>
        /// Prepare service before executing
        /// Could be use as customer constructor but allow fail and cancellation
        /// </summary>
        /// <returns></returns>
        Task ConfigureAsync(ClientConfiguration config, InstrumentationHost instrumentation, CancellationToken token);
        /// <summary>
        /// Program main loop 
        /// Start task run thread and wait for cancellation or application request
        /// </summary>
        /// <returns></returns>
        Task StartAsync(ServiceRuntimeInfo runtime, CancellationToken token);
        /// <summary>
        /// Keep config safe on secretly.
        /// Client credentials is saved automatically if not already stored
        /// </summary>
        /// <param name="config"></param>
        Task SaveServiceCredentialAsync(ClientConfiguration config, ClientCredential credentials, CancellationToken token);
        /// <summary>
        /// Remove stored credentails
        /// </summary>
        /// <param name="config"></param>
        Task RemoveServiceCredentialAsync(ClientConfiguration config);
        /// <summary>
        /// Read global configuration  of service credentials
        /// </summary>
        /// <returns></returns>
        Task<ClientCredential> ReadServiceCredentialAsync(ClientConfiguration config);
    }
}
