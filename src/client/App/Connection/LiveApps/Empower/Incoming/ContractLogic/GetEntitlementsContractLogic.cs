/*
 * Answers the UI's request for entitlements with the session's entitlement contracts, serialized
 * with the shared default options; the empty contract carries no input.
 */
using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Utility.Json;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class GetEntitlementsContractLogic(EmptyContract contract) : EmpowerContractLogic<EmptyContract>(contract)
{
    protected override object? Process(EmptyContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // Converting to a node here means the response data already has camel-case names and enums
        // written as names.
        return JsonSerializer.SerializeToNode(statusProvider.SessionDetailsHandler.GetEntitlementsContracts(), Serializer.DefaultJson);
    }
}
