/*
 * Contract for a disposable service with explicit initialize and shutdown steps.
 */
namespace VELNORA.Desktop.ComponentModel
{
    using System;

    public interface IDeviceDetectionService : IDisposable
    {
        bool IsIntialized { get; }

        void Initialize();

        void Shutdown();
    }
}
