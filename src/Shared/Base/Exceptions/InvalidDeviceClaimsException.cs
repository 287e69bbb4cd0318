/*
 * An exception that wraps an inner exception with its own message.
 */
namespace Shared.Base.Exceptions;

public class InvalidDeviceClaimsException(string message, Exception innerException) : Exception(message, innerException);
