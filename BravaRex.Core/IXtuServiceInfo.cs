/*
 * WCF contract for service details: a string lookup keyed by an item id, a parameterless connect
 * that reports success, and a query for whether the watchdog runs.
 */
namespace BravaRex.Core
{
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;

    [ServiceContract]
    [SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces", Justification = "Remove this supression when members are added")]
    public interface IXtuServiceInfo
    {
        [OperationContract]
        string LookupItem(string itemId);

        [OperationContract]
        bool Connect();

        [OperationContract]
        bool IsWatchdogRunning();
    }
}
