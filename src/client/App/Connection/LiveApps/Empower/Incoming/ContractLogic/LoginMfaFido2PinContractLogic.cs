/*
 * Treats a FIDO2 PIN like an MFA code, through the same pending action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : LoginMfaCodeContractLogic(contract);
