/*
 * Holds chord search options; by default three notes, target note from the cursor, fit-to-all and
 * diatonic-only on, function Non.
 */
namespace Solrivik;

public class SearchCondition
{
    public int NumNotes = 3;
    public bool FitsToTop;
    public bool FitsToBottom;
    public bool TargetNoteStartFromCursor = true;
    public bool FitsToAll = true;
    public bool FavoriteOnly;
    public bool DiatonicOnly = true;
    public ChordFunction Function = ChordFunction.Non;
}
