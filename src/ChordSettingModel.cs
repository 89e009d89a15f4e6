/*
 * Stores a list of chord definitions, each an ExplodedChord that groups a base Chord with lists of
 * inversion Chords and omission Chords. Clone walks this tree and copies every Chord, including
 * its Distances list, so a copy shares no list with its source. Equals walks the same tree in
 * order and compares each Chord field by field, with Distances compared element by element in
 * sequence. The hash codes combine their parts with XOR and so ignore order; Equals does not
 * ignore order, and it alone decides equality.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    /// <summary>
    /// Top of the chord settings tree; every chord it holds is reached through Chords.
    /// </summary>
    public class ChordSettingModel
    {
        public volatile List<ExplodedChord> Chords = new List<ExplodedChord>();

        public void SetInitialValue()
        {
            // Clear empties the list in place, so a holder of the same Chords list sees it
            // emptied.
            this.Chords.Clear();
        }

        public ChordSettingModel Clone()
        {
            var settings = new ChordSettingModel();
            foreach(var chord in this.Chords)
            {
                // Each ExplodedChord is cloned, so the new settings hold separate chord objects.
                settings.Chords.Add(chord.Clone());
            }
            return settings;
        }

        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ChordSettingModel target = obj as ChordSettingModel;
            if (target == null)
            {
                return false;
            }

            // A count mismatch returns at once; otherwise chords are compared pairwise by index,
            // so a reordered list is unequal.
            if (target.Chords.Count != this.Chords.Count)
            {
                return false;
            }

            for (int i=0; i<target.Chords.Count; i++)
            {
                if (!target.Chords[i].Equals(this.Chords[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Starts at 17 and XORs in each chord's hash. Two equal chords cancel, so [A, A]
            // hashes to 17, the same as an empty list; Equals still separates them by count.
            int result = 17;
            foreach (var chord in this.Chords)
            {
                result ^= chord.GetHashCode();
            }
            return result;
        }
    }

    /// <summary>
    /// Bundles a base chord with its inversions and omissions. Base starts as a new Chord, so it is
    /// non-null until a caller assigns null.
    /// </summary>
    public class ExplodedChord
    {
        public volatile Chord Base = new Chord();
        public volatile List<Chord> Inversions = new List<Chord>();
        public volatile List<Chord> Omissions = new List<Chord>();

        public void SetInitialValue()
        {
            // Base is reset in place, so a caller holding the Base object sees it cleared; the two
            // lists are emptied in place too.
            Base.SetInitialValue();
            Inversions.Clear();
            Omissions.Clear();
        }

        public ExplodedChord Clone()
        {
            // Base is cloned in the initializer, which replaces the new Chord made by the field
            // initializer; the two lists are then filled into the new object's own empty lists.
            var chord = new ExplodedChord
            {
                Base = Base.Clone()
            };
            foreach (var inv in this.Inversions)
            {
                chord.Inversions.Add(inv.Clone());
            }
            foreach (var omm in this.Omissions)
            {
                chord.Omissions.Add(omm.Clone());
            }
            return chord;
        }

        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ExplodedChord target = obj as ExplodedChord;
            if (target == null)
            {
                return false;
            }
            // 要素数が違うなら、中身を調べずfalseを返す
            if (!target.Base.Equals(Base)
                || target.Inversions.Count != Inversions.Count
                || target.Omissions.Count != this.Omissions.Count
            )
            {
                return false;
            }
            // 各基本形が等しかったらreturn true
            for (int i = 0; i < target.Inversions.Count; i++)
            {
                // Inversions are matched by index first, then omissions; either list in another
                // order makes the two chords unequal.
                if (!target.Inversions[i].Equals(this.Inversions[i]))
                {
                    return false;
                }
            }
            for(int i = 0; i < target.Omissions.Count; i++)
            {
                if (!target.Omissions[i].Equals(this.Omissions[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Only the base chord and the list sizes feed the hash, so a change inside Inversions
            // or Omissions leaves it unchanged. This is still consistent with Equals.
            return this.Base.GetHashCode() ^ this.Inversions.Count.GetHashCode() ^ this.Omissions.Count.GetHashCode();
        }
    }

    /// <summary>
    /// Name and InversionNth are plain properties, while Distances, IsFavorite and Root are
    /// volatile fields.
    /// </summary>
    public class Chord
    {
        public string Name { get; set; }

        public int InversionNth { get; set; } = 0;

        public volatile List<int> Distances = new List<int>();

        public volatile bool IsFavorite = false;

        public volatile int Root = 0;

        public void SetInitialValue()
        {
            // Name becomes empty rather than null, so GetHashCode after a reset hashes the empty
            // string.
            Name = string.Empty;
            InversionNth = 0;
            IsFavorite = false;
            Root = 0;
            Distances.Clear();
        }

        public Chord Clone()
        {
            // Name and InversionNth are set in the initializer; the volatile fields are set on the
            // next lines, with the same effect.
            var chord =  new Chord()
            {
                Name = Name,
                InversionNth = InversionNth,

            };
            chord.IsFavorite = IsFavorite;
            chord.Root = Root;
            // ToList builds a new list, so adding to the clone's Distances leaves this chord's
            // list unchanged.
            chord.Distances = Distances.ToList();
            return chord;
        }

        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            Chord target = obj as Chord;
            if (target == null)
            {
                return false;
            }

            // Distances are compared with SequenceEqual, so {3, 4} and {4, 3} differ, even though
            // the XOR hash below gives them the same value.
            return
                target.Name == Name &&
                target.InversionNth == InversionNth &&
                target.IsFavorite == IsFavorite &&
                target.Root == Root &&
                target.Distances.SequenceEqual(Distances);
        }

        public override int GetHashCode()
        {
            // A Name never set is null and hashes as 0.
            int result = (this.Name?.GetHashCode() ?? 0)
                ^ this.InversionNth.GetHashCode() 
                ^ this.IsFavorite.GetHashCode()
                ^ this.Root.GetHashCode();
            // Each distance is XORed in, so equal values cancel in pairs: Distances {4, 4} add
            // nothing and hash like an empty list.
            foreach(var dist in this.Distances)
            {
                result ^= dist.GetHashCode();
            }
            return result;
        }
    }
}
