/*
 * Handles a certificate renewal answer exactly like the enter-password certificate answer, with
 * the same generic contract.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : RespondEnterPasswordCertificateContractLogic(contract);
