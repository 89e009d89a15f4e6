/*
 * Classifies a chord root, once transposed to C, as tonic (0, 4, 9), subdominant (2, 5) or
 * dominant (7, 11), and as Non for any other value.
 */
namespace Solrivik
{
    public class ChordFunctionDetector
    {
        public static ChordFunction GetValue(int root, int transposeToC)
        {
            // The sum is normalized by ToKeyInOctave4 and then ToRelativeKey before matching; a
            // root of 2 with transposeToC 5 gives 7, Dominant.
            switch (Pitch.ToRelativeKey(Pitch.ToKeyInOctave4(root + transposeToC)))
            {
                case 0: return ChordFunction.Tonic;
                case 2: return ChordFunction.SubDominant;
                case 4: return ChordFunction.Tonic;
                case 5: return ChordFunction.SubDominant;
                case 7: return ChordFunction.Dominant;
                case 9: return ChordFunction.Tonic;
                case 11: return ChordFunction.Dominant;
                default: return ChordFunction.Non;
            }
        }
    }
}
