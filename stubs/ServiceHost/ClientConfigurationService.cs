// Stand-in for the maker's Windows service host (Dorrinex.ServiceHosts.WindowsServiceHost): its IClientConfiguration
// service, one client configuration per client type in the host's configuration.
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Dorrinex.Service.MessageGateway.Contract;
using log4net;

namespace Dorrinex.ServiceHosts.WindowsServiceHost
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class ClientConfigurationService : IClientConfiguration
    {
        private static readonly ILog Log = LogManager.GetLogger("ServiceHost.ClientConfiguration");
        private readonly string[] _clientTypes;

        public ClientConfigurationService(IEnumerable<string> clientTypes)
        {
            _clientTypes = clientTypes.ToArray();
        }

        public List<ClientConfiguration> GetConfigurations()
        {
            Log.InfoFormat("GetConfigurations: {0}", string.Join(",", _clientTypes));
            return _clientTypes.Select(t => new ClientConfiguration { ClientType = t }).ToList();
        }
    }
}
