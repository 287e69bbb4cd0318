using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// What one UI call does; an ErrorMessageException is the refusal the UI is told.
public abstract class EmpowerContractLogic<TContract>(TContract contract)
{
    public object? Process(StatusProvider statusProvider) => Process(contract, statusProvider, statusProvider.ActionCenter);

    protected abstract object? Process(TContract contract, StatusProvider statusProvider, IActionCenter? actionCenter);

    /// The pending action of the kind, e.g. the sign-in form.
    protected static T Pending<T>(StatusProvider statusProvider) where T : class =>
        statusProvider.GetPendingConsumerActions().OfType<T>().FirstOrDefault() ?? throw NothingPending();

    /// The user action with the id, of the kind the call answers.
    protected static T Find<T>(StatusProvider statusProvider, string id) where T : class =>
        statusProvider.GetUserActionFromId(id) as T ?? throw NothingPending();

    protected static IActionCenter Required(IActionCenter? actionCenter) => actionCenter ?? throw NothingPending();

    private static ErrorMessageException NothingPending() => new(I18NHelper.Localize("NothingPending"));
}
