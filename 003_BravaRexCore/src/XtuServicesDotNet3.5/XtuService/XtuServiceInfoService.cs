namespace BravaRex.Core
{
    using System.ServiceModel;
    using BravaRex.XtuApplication;

    /// <summary>
    /// The service information contract over the application's IServiceInformation.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class XtuServiceInfoService : IXtuServiceInfo
    {
        private readonly IServiceInformation serviceInformation;

        private readonly string sessionId;

        public XtuServiceInfoService(IServiceInformation serviceInformation, string sessionId)
        {
            this.serviceInformation = serviceInformation;
            this.sessionId = sessionId;
        }

        /// <summary>
        /// Looks up one item of the service information; null where there is no such item.
        /// </summary>
        public string LookupItem(string itemId)
        {
            var info = this.serviceInformation.GetServiceInformation();
            info["ServiceSessionId"] = this.sessionId;
            string value;
            return info.TryGetValue(itemId, out value) ? value : null;
        }

        public bool Connect()
        {
            return true;
        }

        public bool IsWatchdogRunning()
        {
            return this.serviceInformation.IsWatchdogRunning();
        }
    }
}
