namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// What the Controller answers when it starts a one-time password exchange.
public interface IOtpSeed
{
    string? Message { get; }
}
