namespace BravaRex.Core
{
    using System.ServiceModel;
    using BravaRex.Common;

    /// <summary>
    /// The core contract: the service's version and the id of this run of the service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class XtuCoreService : IXtuCore
    {
        private readonly string sessionId;

        public XtuCoreService(string sessionId)
        {
            this.sessionId = sessionId;
        }

        public string GetServiceVersion()
        {
            return VersionInformation.Version;
        }

        public string GetServiceSessionId()
        {
            return this.sessionId;
        }
    }
}
