/*
 * Harmonic function labels for chords: tonic, subdominant, dominant, or Non.
 */
namespace Solrivik
{
    public enum ChordFunction
    {
        Tonic,
        SubDominant,
        Dominant,
        Non
    }
}
