/*
 * Records that the user has given approval by setting the setup logic's HasUserApproval flag; the
 * contract's fields are not read, and no data is returned.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : EmpowerContractLogic<VerifyUserApprovalContract>(contract)
{
    protected override object? Process(VerifyUserApprovalContract contract, StatusProvider statusProvider, IActionCenter? actionCenter)
    {
        statusProvider.SetupLogic.HasUserApproval = true;
        return null;
    }
}
