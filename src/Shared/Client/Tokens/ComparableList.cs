namespace Shared.Client.Tokens;

/// A list of strings that equals another with the same items in the same order.
public class ComparableList : List<string>
{
    public ComparableList()
    {
    }

    public ComparableList(IEnumerable<string> collection) : base(collection)
    {
    }

    public override bool Equals(object? obj) => obj is ComparableList other && this.SequenceEqual(other);

    public override int GetHashCode() => Count;
}
