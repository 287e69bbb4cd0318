/*
 * Presents one site's share of the driver's control channel, which is common to all sites, as a
 * text message stream. Incoming messages for all sites arrive through the communication's event,
 * and only those whose site id matches are serialized to JSON and queued in an unbounded channel.
 * ReadMessage and ReadMessageAsync take messages from that queue until the common cancellation
 * token fires on a driver disconnect, on an error for this site or on Dispose. Outgoing text is
 * buffered until it holds a newline, then parsed as one JSON document and sent with this site's
 * id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using System.Text.Json;
using System.IO;
using System.Threading.Channels;
using Shared.Utility;
using Json = Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;
        /// <summary>
        /// Cancelled at most once and never reset, so after any disconnect every later read fails;
        /// a new instance is needed to read again.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Unbounded, so writes never wait for space; messages stay queued until read.
        /// </summary>
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();

        /// <summary>
        /// Holds partial outgoing text across SendMessage calls; only touched under _writeLock.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new object();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;

            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            if (siteId != _siteId)
            {
                return;
            }

            var serializedMessage = Json.Serializer.ToJson(message);
            try
            {
                // Once Dispose completes the writer, a message arriving here is dropped.
                _incomingMessages.Writer.TryWrite(serializedMessage);
            }
            catch (InvalidOperationException)
            {
                // Must've disconnected
            }
        }

        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                // Only a loss of connection cancels; a later reconnect leaves reads cancelled.
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string siteId)
        {
            // Control-channel errors arrive for every site, so only an error for this site cancels
            // its reads.
            if (siteId != _siteId)
            {
                return;
            }

            _cancellationTokenSource.Cancel();
        }

        public string ReadMessage()
        {
            try
            {
                var task = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
                // Blocks the calling thread until a message arrives or the token is cancelled.
                return task.AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes an IOException, so callers treat it like any broken stream.
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                // Raised once the writer has been completed by Dispose and the queue is empty.
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public void SendMessage(string message)
        {
            // Messages may arrive in parts, so we need to buffer to re-combine them.
            lock (_writeLock)
            {
                _sendBuffer += message;
                // Example: "{\"a\":" is buffered and returns, then "1}\n" adds the newline, and
                // the joined text is parsed as one document.
                var hasNewline = _sendBuffer.Contains('\n');
                if (!hasNewline)
                    return; // buffered

                var completeMessage = _sendBuffer;
                // The buffer is cleared before parsing, so text that fails to parse is discarded
                // and later sends start fresh.
                _sendBuffer = "";

                var jsonDocument = JsonDocument.Parse(completeMessage);
                var contract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = jsonDocument,
                };

                _vpnDriverCommunication.SendControlChannelMessage(contract);
            }
        }

        public Task SendMessageAsync(string message)
        {
            // The lock keeps concurrent sends from corrupting the buffer, but sends started
            // together may run in either order.
            return Task.Run(() => SendMessage(message));
        }

        public void Dispose()
        {
            try
            {
                _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
                _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
                _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
                // Cancelling before completing the writer makes waiting readers fail with the
                // lost-connection IOException.
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
            }
            catch (ThreadAbortException)
            {
                //Dispose is called in the clean over callback, which is run on the SSLTunnelStreamCommunicationThread
				//which then fails with the thread abort exception when the main thread shuts down.
            }
        }
    }
}
