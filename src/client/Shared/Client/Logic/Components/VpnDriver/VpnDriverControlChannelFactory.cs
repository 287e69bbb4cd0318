using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// Opens a site's control channel through the VPN driver.
public class VpnDriverControlChannelFactory(IVpnDriverControlChannelCommunication driver) : ITextMessageCommunicationFactory
{
    public ITextMessageCommunication Create(string siteId) => new VpnDriverControlChannel(driver, siteId);
}
