namespace Shared.Base.Types;

/// <summary>
/// A list of strings that equals another with the same items in the same order.
/// </summary>
public class ComparableList : List<string>
{
    public ComparableList()
    {
    }

    public ComparableList(IEnumerable<string> items) : base(items)
    {
    }

    public override bool Equals(object obj) => obj is ComparableList other && this.SequenceEqual(other);

    public override int GetHashCode() => this.Aggregate(Count, (hash, item) => HashCode.Combine(hash, item));
}
