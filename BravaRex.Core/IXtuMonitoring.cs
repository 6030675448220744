/*
 * Disposable WCF contract for reading monitored values: GetMonitorIds lists each monitor's id with
 * its minimum and maximum, and GetValue reads one value by that id.
 */
namespace BravaRex.Core
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;

    [ServiceContract]
    public interface IXtuMonitoring : IDisposable
    {
        [OperationContract]
        List<XtuMonitorData> GetMonitorIds();

        /// <summary>
        /// The nullable result lets the service answer with no value for an id.
        /// </summary>
        [OperationContract]
        decimal? GetValue(uint id);

        [OperationContract]
        bool Connect(int processId);

        [OperationContract]
        void Ping();
    }
}
