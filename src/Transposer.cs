using System.Linq;

namespace Solrivik;

/// <summary>
/// Moves the notes of a score up or down, for the transpose window.
/// </summary>
public class Transposer
{
    /// <summary>
    /// Moves the selected notes, or every note when none is selected, by semitones (negative
    /// moves down). All or nothing: when any of them would leave 0..107, no note moves and false
    /// is returned.
    /// </summary>
    public static bool Transpose(Score score, int semitones)
    {
        var notes = score.Parts.SelectMany(p => p.Notes).Where(n => !n.IsRest).ToList();
        if (notes.Any(n => n.Selected))
            notes = notes.Where(n => n.Selected).ToList();
        if (notes.Any(n => n.Key + semitones < 0 || n.Key + semitones >= Pitch.NumKeys))
            return false;

        foreach (var note in notes)
            note.Key += semitones;
        return true;
    }
}
