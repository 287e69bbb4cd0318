namespace Shared.Client.Tokens;

/// A dictionary that equals another with the same keys and equal values.
public class ComparableDictionary : Dictionary<string, object>
{
    public ComparableDictionary()
    {
    }

    public ComparableDictionary(IDictionary<string, object> dictionary) : base(dictionary)
    {
    }

    public override bool Equals(object? obj)
    {
        return obj is ComparableDictionary other && Count == other.Count &&
               this.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
    }

    public override int GetHashCode() => Count;
}
