using Shared.Client.Logic.Components.Profiles;

namespace Shared.Service.Configurator;

/// What a configurator message changed, and its answer.
public record ConfigureResult(string Answer, Profile? ProfileAdded = null, Profile? ProfileRemoved = null, bool CredentialsChanged = false);
