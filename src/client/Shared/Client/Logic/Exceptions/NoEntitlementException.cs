/*
 * An exception with a fixed message for a missing entitlement token.
 */
namespace Shared.Client.Logic.Exceptions;

public class NoEntitlementException() : Exception("No entitlement token was received.");
