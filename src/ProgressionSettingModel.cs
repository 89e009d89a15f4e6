/*
 * Stores named chord progressions, each an ordered list of Chord objects of the same type the
 * chord settings use. Clone copies every progression and every chord in it. Equals compares
 * progressions, and then the chords within each one, by index. ChordProgression hashes by name
 * only, which Equals permits because two equal progressions must share a name.
 */
using System.Collections.Generic;

namespace Solrivik
{
    public class ProgressionSettingModel
    {
        public volatile List<ChordProgression> Progressions = new List<ChordProgression>();

        public void SetInitialValue()
        {
            // Clear keeps the same list instance, so other holders of Progressions see it emptied.
            this.Progressions.Clear();
        }

        public ProgressionSettingModel Clone()
        {
            var result = new ProgressionSettingModel();
            foreach (var progression in this.Progressions)
            {
                result.Progressions.Add(progression.Clone());
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ProgressionSettingModel target = obj as ProgressionSettingModel;
            if (target == null)
            {
                return false;
            }
            //要素数が違えばreturn false
            if (this.Progressions.Count!=target.Progressions.Count)
            {
                return false;
            }
            // Progressions are compared by position, so the same progressions in another order are
            // unequal.
            for (int i= 0; i < this.Progressions.Count; i++)
            {
                if (!this.Progressions[i].Equals(target.Progressions[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // A constant hash is consistent with Equals whatever the list holds.
            return 0;
        }
    }

    public class ChordProgression
    {
        public string Name { get; set; } = string.Empty;

        public volatile List<Chord> Chords = new List<Chord>();

        public void SetInitialValue()
        {
            this.Name = string.Empty;
            this.Chords.Clear();
        }

        public ChordProgression Clone()
        {
            // Name is a string and is shared; each Chord is cloned below, so the copy's chords and
            // their Distances lists are separate.
            var result = new ChordProgression()
            {
                Name = this.Name
            };
            foreach (var chord in this.Chords)
            {
                result.Chords.Add(chord.Clone());
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            // 自身と比較しているならreturn true
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // 型が違う、もしくはnullならreturn false
            ChordProgression target = obj as ChordProgression;
            if (target == null)
            {
                return false;
            }
            // Name and chord count must both match before the chords are compared; a mismatch
            // falls through to the final return false.
            if (this.Name == target.Name && this.Chords.Count == target.Chords.Count)
            {
                for (int i = 0; i < target.Chords.Count; i++)
                {
                    if (!target.Chords[i].Equals(this.Chords[i]))
                    {
                        return false;
                    }
                }
                // 各要素の値が等しい
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Name must not be null here; it starts empty and SetInitialValue keeps it empty.
            return this.Name.GetHashCode();
        }
    }
}
