namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// The sign-in that the on-boarding one-time password completes has expired: sign in again.
public class OnBoardingLoginException() : Exception("The on-boarding sign-in has expired.");
