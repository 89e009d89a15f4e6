/*
 * Records the rectangle of each drawn note in drawing order and answers point queries by scanning
 * from the newest entry, so the note painted last wins where rectangles overlap.
 */
using System.Linq;
using System.Windows;

namespace Solrivik;

public class EditorHitTestResult
{
    public Rect Region;
    public NoteAndLocation Note;
}

public class EditorHitTest
{
    public List<EditorHitTestResult> Hits = new();

    public void AddNoteRendering(Rect region, NoteAndLocation note)
    {
        Hits.Add(new()
        {
            Region = region,
            Note= note
        });
    }

    public EditorHitTestResult? TestsNoteHit(double x, double y)
    {
        for (int i = Hits.Count - 1; i >= 0; i--)
        {
            if (Hits[i].Region.Contains(x, y))
            {
                return Hits[i];
            }
        }

        return null;
    }
}
