namespace Shared.Client.Tokens;

/// The device's claims, collected by the client; equal tokens hold equal claims.
public class DeviceClaimsToken
{
    public const string ReasonClaimPrefix = "reason";
    private readonly object _lock = new();
    private readonly ComparableDictionary _claims = new();

    public Dictionary<string, object> Plain
    {
        get
        {
            // A copy taken under the lock, so callers can read it while claims keep changing.
            lock (_lock) return new Dictionary<string, object>(_claims);
        }
    }

    public void AddClaim(string name, object? value)
    {
        if (value == null) return;
        lock (_lock) _claims[name] = value;
    }

    public void AddClaims(ComparableDictionary claims)
    {
        foreach (var (name, value) in claims) AddClaim(name, value);
    }

    /// The reasons the user gave for the remedies: the claim "reason" maps each claim suffix to its reason.
    public void AddReasonClaim(string claimSuffix, string value)
    {
        lock (_lock)
        {
            // Copied rather than edited in place, so dictionaries that Plain returned earlier stay
            // unchanged.
            var reasons = _claims.TryGetValue(ReasonClaimPrefix, out var existing) && existing is ComparableDictionary dictionary
                ? new ComparableDictionary(dictionary)
                : new ComparableDictionary();
            reasons[claimSuffix] = value;
            _claims[ReasonClaimPrefix] = reasons;
        }
    }

    public override bool Equals(object? obj)
    {
        if (obj is not DeviceClaimsToken other) return false;
        if (ReferenceEquals(this, other)) return true;
        // Taken before this token's lock, so the two locks are never held together.
        var otherClaims = new ComparableDictionary(other.Plain);
        lock (_lock) return _claims.Equals(otherClaims);
    }

    /// <summary>
    /// Equal tokens have equal counts, so this stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => Plain.Count;
}
