/*
 * Wraps a chord together with an ordered list of integer keys, taking the chord's fields at
 * construction. Two instances are equal only when the base chord comparison passes and both key
 * lists match in the same order. The comparer passes both operations through to these overrides,
 * for use in hashed collections.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Solrivik;

public class ChordWithKey : Chord
{
    public List<int> Keys = new();

    public ChordWithKey(Chord c)
    {
        InversionNth = c.InversionNth;
        Distances    = c.Distances;
        IsFavorite   = c.IsFavorite;
        Name         = c.Name;
        Root         = c.Root;
    }

    public override bool Equals(object obj)
    {
        if (this == obj)
            return true;
        if (obj is not ChordWithKey other)
            return false;

        return base.Equals(obj) && Keys.SequenceEqual(other.Keys);
    }

    public override int GetHashCode()
    {
        var hashCode = base.GetHashCode();
        // XOR ignores key order, so keys [1,2] and [2,1] give the same hash, while Equals still
        // tells them apart.
        foreach (var key in Keys)
            hashCode ^= key.GetHashCode();
        return hashCode;
    }
}

public class ChordWithKeyComparator : IEqualityComparer<ChordWithKey>
{
    public bool Equals(ChordWithKey x, ChordWithKey y)
    {
        return x.Equals(y);
    }

    public int GetHashCode([DisallowNull] ChordWithKey obj)
    {
        return obj.GetHashCode();
    }
}
