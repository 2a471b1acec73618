/*
 * Holds a Task, an ISubsystem implementation and a CancellationTokenSource together as plain
 * settable properties.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brividor.Management.Client.Core.Model
{
    public class SubsystemTask
    {
        public Task Task { get; set; }
        public Brividor.Management.Client.Core.Subsystem.ISubsystem Impl { get; set; }
        public CancellationTokenSource TokenSource { get; set; }
    }
}
