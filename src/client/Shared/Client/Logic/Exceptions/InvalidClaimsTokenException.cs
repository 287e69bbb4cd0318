/*
 * An exception carrying only a message about a claims token that is not valid.
 */
namespace Shared.Client.Logic.Exceptions;

public class InvalidClaimsTokenException(string message) : Exception(message);
