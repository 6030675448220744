/*
 * Looks up service info items by id through the client library; Initialize must run first, and
 * LookupItem returns the out value whether or not TryLookupItem succeeds.
 */
using BravaRex.Core.Client;
using BravaRex.Common;

namespace Xtu3ServiceLayer
{
    public class Xtu3ServiceInfoModel
    {
        IServiceInfoConnection connection;

        public void Initialize()
        {
            connection = IoC.Resolve<IClientLibrary>().ServiceInfo;
        }

        public string LookupItem(string id)
        {
            string result = string.Empty;
            connection.TryLookupItem(id, out result);
            return result;
        }
    }
}
