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

        public XtuServiceInfoService(IServiceInformation serviceInformation)
        {
            this.serviceInformation = serviceInformation;
        }

        /// <summary>
        /// Looks up one item of the service information; null where there is no such item.
        /// </summary>
        public string LookupItem(string itemId)
        {
            string value;
            return this.serviceInformation.GetServiceInformation().TryGetValue(itemId, out value) ? value : null;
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
