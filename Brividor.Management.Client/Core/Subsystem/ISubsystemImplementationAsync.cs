using Brividor.Management.Client.Core.Service;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.ManagedService;
using System;
using System.Threading.Tasks;

namespace Brividor.Management.Client.Core.Subsystem
{
    /// <summary>
    /// Interface for managed service
    /// </summary>
    public interface ISubsystemImplementationAsync : ISubsystem , IDisposable
    {
        /// <summary>
        /// Prepare service before executing
        /// Could be use as customer constructor but allow fail and cancellation
        /// </summary>
        /// <returns></returns>
        Task PrepareAsync(InstrumentationHost instrumentation, ClientConfiguration config, ServiceSubsystem subsystem, System.Threading.CancellationToken token, ILogger logger);
        /// <summary>
        /// Program main loop 
        /// Start task run thread and wait for cancellation or application request
        /// </summary>
        /// <returns></returns>
        Task ExecuteAsync(System.Threading.CancellationToken token);
    }
}
