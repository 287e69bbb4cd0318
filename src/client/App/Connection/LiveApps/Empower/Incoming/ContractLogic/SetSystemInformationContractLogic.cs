/*
 * Passes the UI's locale, OS, device id, browser and host to the status provider, together with
 * this client's own version, and returns no data.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Utility.Version;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : EmpowerContractLogic<SetSystemInformationContract>(contract)
{
    protected override object? Process(SetSystemInformationContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        // The version is the client's own, taken from ApplicationVersion rather than from the UI,
        // and may be null.
        statusProvider.SetSystemInformation(contract.Locale, contract.Os, ApplicationVersion.Current()?.Version, contract.DeviceId,
            contract.Browser, contract.Host);
        return null;
    }
}
