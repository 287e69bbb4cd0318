/*
 * Contract for the client's settings, with JSON property names on most members. Several members
 * have default bodies: read-only flags default to false, and the get/set pairs with bodies return
 * false or null while their setters discard the value. An implementation that does not override
 * them therefore reports the defaults and silently drops writes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        [JsonPropertyName("TimeoutSettings")]
        TimeoutSettings TimeoutSettings { get; }
        [JsonPropertyName("ScriptsPath")]
        string? ScriptsPath { get; }
        [JsonPropertyName("AutoStart")]
        bool AutoStart { get; set; }
        [JsonPropertyName("AutoSaml")]
        bool AutoSaml { get; set; }
        [JsonPropertyName("HasPendingVersionUpdate")]
        bool HasPendingVersionUpdate { get; set; }
        [JsonPropertyName("HasUserApproval")]
        bool HasUserApproval { get; set; }
        [JsonPropertyName("IsWeb")]
        bool IsWeb => false;
        [JsonPropertyName("IsService")]
        bool IsService => false;
        [JsonPropertyName("DefaultRememberMe")]
        bool DefaultRememberMe => false;
        [JsonPropertyName("DefaultProfiles")]
        List<string>? DefaultProfiles { get => null; set { } }
        [JsonPropertyName("KeepCredentials")]
        bool KeepCredentials { get => false; set { } }
        [JsonPropertyName("PinCaching")]
        bool PinCaching { get => false; set { } }
        bool AreScriptsDisabled => false;
        string? PreferredAuthenticationCertificateName => null;
        [JsonPropertyName("ManagedAppConfig")]
        string? ManagedAppConfig { get => null; set { } }
        [JsonPropertyName("UiControllerSettings")]
        Connection.LiveApps.Empower.Outgoing.Contracts.UiControllerSettingsContract? UiControllerSettings { get => null; set { } }
        bool NoIntroMessage { get => false; set { } }
        [JsonPropertyName("Profile")]
        string? Profile { get; set; }
        bool ProtectionProfileMode => false;

        /// <summary>
        /// Wipe has no default body, so every implementation must supply it.
        /// </summary>
        void Wipe();

        [JsonPropertyName("ControllerUrl")]
        Uri? ControllerUrl { get; set; }
        [JsonPropertyName("ProfilesControlledByAdminCollectives")]
        IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }
    }
}
