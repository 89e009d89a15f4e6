/*
 * Named choices for how chord suggestions behave; no logic lives here.
 */
namespace Solrivik
{
    public enum ChordSuggestionMode
    {
        Intersect,
        Stacked,
        Disable
    }
}
