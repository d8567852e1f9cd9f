namespace DralaLin.Presentation;

/// <summary>
/// The things a renderer has already seen, by identity: two equal-looking objects are two things.
/// </summary>
public sealed class SeenSet<T> where T : class
{
    readonly HashSet<T> seen = new(ReferenceEqualityComparer.Instance);

    public int Count => seen.Count;

    /// <summary>True the first time a thing is seen, false after.</summary>
    public bool Observe(T item) => seen.Add(item);
    public bool Contains(T item) => seen.Contains(item);
    /// <summary>Forgets whatever is no longer among these.</summary>
    public void Retain(IEnumerable<T> live) => seen.IntersectWith(live);
    /// <summary>Forgets whatever this no longer keeps.</summary>
    public void Retain(Func<T, bool> keep) => seen.RemoveWhere(item => !keep(item));
    public void Clear() => seen.Clear();
}
