using System;

namespace Brividor.Management.Client.Core.Subsystem
{
    /// <summary>
    /// Common base of the subsystem implementations that a host runs and disposes
    /// </summary>
    public interface ISubsystem : IDisposable
    {
    }
}
