/*
 * Contract for a disposable object that clears temporary files and folders.
 */
using System;


namespace RenvaVik.Common.Interfaces
{
    public interface ICleanUp: IDisposable
    {
        void ClearTemporaryFilesAndFolders();
    }
}
