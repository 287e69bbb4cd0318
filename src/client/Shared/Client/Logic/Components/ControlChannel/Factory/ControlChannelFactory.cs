/*
 * Creates a control-channel client for one site's gateway. It checks the tunnel, opens a new
 * communication to the site, and runs newline-delimited JSON-RPC over it, serving a receiver built
 * from the remedy consumer, token provider, app source and log handler. Only the latest
 * communication is held; each new client, and each CleanUp, disposes the previous one.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// Opens the JSON-RPC control channel to a site's gateway once its tunnel is up.
public class ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
    ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler) : IControlChannelFactory
{
    private ITextMessageCommunication? _communication;

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        // The tunnel check applies only to the concrete SiteStatusProvider; any other provider
        // skips it, and the channel is opened regardless.
        if (siteStatusProvider is SiteStatusProvider provider &&
            (!provider.Statuses.TryGetValue(siteId, out var status) || status.SiteState != SiteState.Connected))
        {
            throw new IOException($"The tunnel to '{siteId}' is not up.");
        }

        // The earlier communication is disposed first, so reconnecting does not leave it open.
        CleanUp();
        _communication = communicationFactory.Create(siteId);
        var stream = _communication.AsStream($"ControlChannel {siteId}/{gatewayName}");
        var receiver = new ControlChannelReceiver(siteId, debugName, remedyConsumer, tokenProvider, clientAppSource, logPackageHandler);
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter()),
            new ControlChannelClientRpcService(receiver))
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(debugName)
        };
        // Listening starts before the client is returned, so calls from the gateway can arrive at
        // once.
        rpc.StartListening();
        return new ControlChannelClient(rpc, apiVersion, debugName);
    }

    public void CleanUp()
    {
        (_communication as IDisposable)?.Dispose();
        _communication = null;
    }
}
