namespace Shared.Client.Logic.Components.Session;

public static class SessionLogicSelection
{
    /// The first session of the group whose Controller answers; it waits for them, and a cancel ends the wait.
    public static ISessionLogic SelectSessionLogic(this List<ISessionLogic> sessionLogics, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (sessionLogics.Count == 1) return sessionLogics[0];
        return sessionLogics.OrderBy(sessionLogic => sessionLogic.UnavailableAt)
                   .FirstOrDefault(sessionLogic => sessionLogic.IsControllerReachable(cancellationToken))
               ?? throw new OperationCanceledException("No Controller of the profile answers.");
    }

    /// A session of the group chosen at random.
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random) =>
        sessionLogics[random.Next(sessionLogics.Count)];
}
