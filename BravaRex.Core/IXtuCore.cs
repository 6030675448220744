/*
 * WCF service contract whose two operations return the service's version and session identifier as
 * strings.
 */
namespace BravaRex.Core
{
    using System.ServiceModel;

    [ServiceContract]
    public interface IXtuCore
    {
        [OperationContract]
        string GetServiceVersion();

        [OperationContract]
        string GetServiceSessionId();
    }
}
