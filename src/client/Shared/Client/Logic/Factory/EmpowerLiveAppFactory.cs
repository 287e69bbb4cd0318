/*
 * Creates an EmpowerLiveApp for each text communication, reusing the StatusProvider and web flag
 * given at construction; only isMainConnection varies per call.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

public class EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
{
    public EmpowerLiveApp Create(ITextMessageCommunication communication, bool isMainConnection) =>
        new(communication, statusProvider, isMainConnection, isWeb);
}
