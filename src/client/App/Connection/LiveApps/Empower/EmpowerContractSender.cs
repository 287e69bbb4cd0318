/*
 * Sends server-to-UI notifications over a JSON-RPC connection, maps each contract type to a fixed
 * method name, and blocks the caller until the send completes or a timeout token cancels it.
 */
using StreamJsonRpc;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerContractSender
    {
        private readonly JsonRpc _jsonRpc;

        public EmpowerContractSender(JsonRpc jsonRpc)
        {
            _jsonRpc = jsonRpc;
        }

        public void SendSetModel(SetModelContract contract)
        {
            SendContract("setModel", contract);
        }

        public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
        {
            SendContract("storedSettings", storedSettingsContract);
        }

        public void SendWeblink(WeblinkContract weblinkContract)
        {
            SendContract("webLink", weblinkContract);
        }

        public void SendSamlLink(WeblinkContract weblinkContract)
        {
            SendContract("samlLink", weblinkContract);
        }

        private void SendContract(string method, object contract)
        {
            try
            {
                using var ts = CommunicationHelper.GetTimeoutTokenSource();
                // Notifications expect no reply. Wait wraps failures in an AggregateException,
                // which is why that type is caught along with I/O and cancellation errors.
                _jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(ts.Token).Wait();
            }
            catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
            {
                // Failures of those types are logged and swallowed, so callers get no signal;
                // other exception types still propagate.
                Log.Error($"Sending empower contract failed: {e.Message}");
            }
        }
    }
}
