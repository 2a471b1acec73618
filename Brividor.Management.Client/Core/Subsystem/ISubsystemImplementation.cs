using Brividor.Management.Client.Core.Service;
using Brividor.Management.Shared.Interfaces;
using Brividor.Management.Shared.Models.ManagedService;
using System;

namespace Brividor.Management.Client.Core.Subsystem
{
    /// <summary>
    /// Interface for managed service
    /// </summary>
    public interface ISubsystemImplementation: ISubsystem , IDisposable
    {
        /// <summary>
        /// Prepare service before executing
        /// Could be use as customer constructor but allow fail and cancellation
        /// </summary>
        /// <returns></returns>
        void Prepare(InstrumentationHost instrumentation, ClientConfiguration config, ServiceSubsystem subsystem, System.Threading.CancellationToken token);
        /// <summary>
        /// Program main loop 
        /// Start task run thread and wait for cancellation or application request
        /// </summary>
        /// <returns></returns>
        void Execute(System.Threading.CancellationToken token);
    }
}
