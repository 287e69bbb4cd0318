/*
 * Pairs a controller Uri with an optional SPA configuration. Equality compares both Url and Spa,
 * while the hash uses only the Url text, so equal instances still hash alike.
 */
using System;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types;

public class ControllerUrl {
    public readonly Uri Url;

    public SpaConfig? Spa { get; set; }

    public ControllerUrl(Uri url, SpaConfig? spa = null) {
        Url = url;
        Spa = spa;
    }

    public override string ToString() => Url.ToString();

    public override int GetHashCode() {
        return Url != null ? Url.ToString().GetStableHashCode() : 0;
    }

    public bool Equals(ControllerUrl? other) {
        if (other == null) return false;
        return ReferenceEquals(this, other) || (Equals(Url, other.Url) && Equals(Spa, other.Spa));
    }
}
