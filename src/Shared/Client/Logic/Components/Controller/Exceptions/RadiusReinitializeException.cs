using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// The RADIUS challenge failed and has to start over.
public class RadiusReinitializeException(HttpException innerException, string? errorMessage)
    : Exception(errorMessage ?? innerException.Message, innerException);
