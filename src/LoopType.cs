/*
 * Two loop behaviours, Release and Continue, each tagged with its arrow symbol.
 */
namespace Solrivik
{
    public enum LoopType
    {
        Release,//→
        Continue//↻
    }
}
