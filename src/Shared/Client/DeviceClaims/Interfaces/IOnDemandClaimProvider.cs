using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

/// Answers the on-demand claims the Controller asks for; null leaves the claim out.
public interface IOnDemandClaimProvider
{
    bool FileExists(string path);
    long? FileSize(string path);
    string? FileCreated(string path);
    string? FileUpdated(string path);
    string? FileVersion(string path);
    string? FileSHA512(string path);
    bool ProcessRunning(string name);
    IEnumerable<string> ProcessList();
    bool ServiceRunning(string name);
    ComparableList ServiceList();
    bool RegExists(string path);
    string? RegQuery(string path);
}
