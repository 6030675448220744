/*
 * Disposable host that exposes the tuning, monitoring and service-info contracts, with Initialize
 * taking a simulator file, plus Start and Stop.
 */
namespace BravaRex.Core
{
    using System;

    public interface ICoreServer : IDisposable
    {
        IXtuTuning Tuning { get; }

        IXtuMonitoring Monitoring { get; }

        IXtuServiceInfo ServiceInformation { get; }

        void Initialize(string simulatorFile);

        void Start();

        void Stop();
    }
}
