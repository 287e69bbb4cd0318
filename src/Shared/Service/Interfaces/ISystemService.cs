namespace Shared.Service.Interfaces;

/// What the operating system's service host starts and stops.
public interface ISystemService : IDisposable
{
    void StartService(bool blocking = false);
}
