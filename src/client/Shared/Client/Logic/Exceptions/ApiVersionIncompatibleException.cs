/*
 * Thrown when API versions do not match, keeping the underlying exception as inner.
 */
namespace Shared.Client.Logic.Exceptions;

public class ApiVersionIncompatibleException(string message, Exception innerException) : Exception(message, innerException);
