namespace Shared.Base.Types;

/// <summary>
/// A dictionary that equals another with the same keys holding equal values.
/// </summary>
public class ComparableDictionary : Dictionary<string, object>
{
    public ComparableDictionary(IDictionary<string, object> items) : base(items)
    {
    }

    public override bool Equals(object obj) =>
        obj is ComparableDictionary other && Count == other.Count
                                          && this.All(item => other.TryGetValue(item.Key, out var value) && Equals(item.Value, value));

    public override int GetHashCode() => Keys.Aggregate(Count, (hash, key) => hash ^ key.GetHashCode());
}
