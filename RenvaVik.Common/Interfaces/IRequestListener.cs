/*
 * Disposable contract to start listening on the given prefixes and to stop, reporting the stop
 * outcome as a bool.
 */
using System;

namespace RenvaVik.Common.Interfaces
{
    public interface IRequestListener : IDisposable
    {
        void StartListener(String[] prefixes);
        bool StopListener();
    }
}
