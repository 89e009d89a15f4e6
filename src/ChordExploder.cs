/*
 * Expands one chord into its inversions and, for chords of four or more tones, its omissions and
 * their inversions, all gathered in an ExplodedChord. Explode fills Inversions first, because
 * ExplodeOmissions reads them to build the inverted omissions. The omissions found for the base
 * and for each inversion are then inverted in turn. ToKeys and ToDistances convert between a root
 * plus intervals and a list of keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    public class ChordExploder
    {
        /// <summary>
        /// A chord with fewer than two distances gets only its Base. Two distances (three tones)
        /// add inversions. Three or more also add omissions.
        /// </summary>
        public static ExplodedChord Explode(Chord baseChord)
        {
            ExplodedChord explodedChord = new ExplodedChord();

            explodedChord.Base = baseChord;

            if (baseChord.Distances.Count > 1)
            {
                List<int> keys = ToKeys(explodedChord.Base.Distances, explodedChord.Base.Root);
                // keys is changed in place, so each pass lifts one more tone than the pass before:
                // the nth inversion has its lowest n tones raised by ToUpperOctave. For C major,
                // if ToUpperOctave adds 12, keys [0,4,7] become [12,4,7] (distances [3,5], root 4)
                // and then [12,16,7] (distances [5,4], root 7).
                for (int n = 1; n <= explodedChord.Base.Distances.Count; n++)
                {
                    keys[n - 1] = Pitch.ToUpperOctave(keys[n - 1]);

                    // The distances count from the lowest key, so the root is that tone.
                    explodedChord.Inversions.Add(new Chord
                    {
                        Name = explodedChord.Base.Name,
                        IsFavorite = explodedChord.Base.IsFavorite,
                        InversionNth = n,
                        Root = Pitch.ToRelativeKey(keys.Min()),
                        Distances = ToDistances(keys)
                    });
                }
            }

            // Omissions need at least four tones, so that three are left after one is removed.
            // Degrees 3 and 4 both count as the 3rd, and 10 and 11 both count as the 7th. A chord
            // holding both of a pair gets two omissions with the same suffix.
            if (baseChord.Distances.Count > 2)
            {
                ExplodeOmissions(explodedChord, 0, "Root");
                ExplodeOmissions(explodedChord, 3, "3rd");
                ExplodeOmissions(explodedChord, 4, "3rd");
                ExplodeOmissions(explodedChord, 7, "5th");
                ExplodeOmissions(explodedChord, 10, "7th");
                ExplodeOmissions(explodedChord, 11, "7th");

                // Collected in a separate list because adding to Omissions while iterating it would
                // throw.
                List<Chord> omissionInversions = new List<Chord>();
                foreach (Chord omission in explodedChord.Omissions)
                {
                    // Counted from the omission's lowest tone, its root, as 0.
                    List<int> keys = ToKeys(omission.Distances, 0);
                    // Each omission, base or inverted, gets as many inversions as it has
                    // distances. InversionNth here is the pass number, not the omission's own.
                    for (int n = 1; n <= omission.Distances.Count; n++)
                    {
                        keys[n - 1] = Pitch.ToUpperOctave(keys[n - 1]);

                        omissionInversions.Add(new Chord
                        {
                            Name = omission.Name,
                            IsFavorite = omission.IsFavorite,
                            InversionNth = n,
                            Root = Pitch.ToRelativeKey(omission.Root + keys.Min()),
                            Distances = ToDistances(keys)
                        });
                    }
                }

                explodedChord.Omissions.AddRange(omissionInversions);
            }

            return explodedChord;
        }

        /// <summary>
        /// Builds keys from the root by adding each distance to the key before it and passing the
        /// sum through Pitch.ToRelativeKey. The result has one more entry than distances, so [4,3]
        /// from root 0 gives [0,4,7].
        /// </summary>
        private static List<int> ToKeys(List<int> distances, int root)
        {
            List<int> keys = new List<int> { root };
            foreach (int d in distances)
            {
                keys.Add(Pitch.ToRelativeKey(keys.Last() + d));
            }
            return keys;
        }

        /// <summary>
        /// Sorts the keys and returns the gaps between neighbours, so the order the keys came in
        /// does not matter. A single key gives an empty list, and an empty list makes First throw.
        /// </summary>
        private static List<int> ToDistances(List<int> keys)
        {
            List<int> distances = new List<int>();

            List<int> sorted = keys.OrderBy(x => x).ToList();

            int before = sorted.First();
            for (int n = 1; n < sorted.Count; n++)
            {
                int current = sorted[n];
                int d = current - before;
                distances.Add(d);
                before = current;
            }

            return distances;
        }

        /// <summary>
        /// Removes the key equal to degrees from the base chord and from each inversion already in
        /// chord.Inversions. An omission is added for every chord that held that key; a chord
        /// without it adds nothing.
        /// </summary>
        private static void ExplodeOmissions(ExplodedChord chord, int degrees, string nth)
        {
            List<int> baseKeys = ToKeys(chord.Base.Distances, chord.Base.Root);
            List<int> keys = baseKeys.ToList();
            // degrees is matched against the keys as ToKeys builds them from the base root, and
            // Remove drops only the first match.
            if (keys.Remove(degrees))
            {
                chord.Omissions.Add(new Chord
                {
                    Name = chord.Base.Name + " -" + nth,
                    IsFavorite = chord.Base.IsFavorite,
                    InversionNth = 0,
                    Root = Pitch.ToRelativeKey(keys.Min()),
                    Distances = ToDistances(keys)
                });
            }

            foreach (Chord inversion in chord.Inversions)
            {
                // For C7 ([0,4,7,10]) and degree 7, the first inversion's keys are [0,3,6,8] and
                // baseKeys[1] is 4. So 3 is removed, leaving [0,6,8] above the inversion root 4.
                keys = ToKeys(inversion.Distances.ToList(), 0);
                // These keys count from the inversion's lowest tone, the base's key at
                // InversionNth, so the degree is counted from it too.
                if (keys.Remove(Pitch.ToRelativeKey(degrees - baseKeys[inversion.InversionNth])))
                {
                    chord.Omissions.Add(new Chord
                    {
                        Name = inversion.Name + " -" + nth,
                        IsFavorite = inversion.IsFavorite,
                        InversionNth = inversion.InversionNth,
                        // The root is the lowest tone left, the inversion's own if it stays.
                        Root = Pitch.ToRelativeKey(inversion.Root + keys.Min()),
                        Distances = ToDistances(keys)
                    });
                }
            }
        }
    }
}
