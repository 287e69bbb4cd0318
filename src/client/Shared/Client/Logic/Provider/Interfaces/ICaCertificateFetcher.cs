/*
 * Passed to ICertificateProvider's RetrieveCaCertificate and RetrieveNextCaCertificate, which
 * obtain certificate strings through it.
 */
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICaCertificateFetcher
{
    string GetCaCertificate(ControllerUrl controllerUrl);
    string GetNextCaCertificate();
}
