using Shared.Debug;

namespace Shared.Ssl.Exceptions;

/// The server's TLS certificate was not accepted; CA is true when it was not issued by the pinned CA.
public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(string message = "The server's certificate is not valid.", bool ca = false, bool addExceptionToLog = true) : base(message)
    {
        CA = ca;
        if (addExceptionToLog)
        {
            Log.Warn(message);
        }
    }

    public bool CA { get; }
}
