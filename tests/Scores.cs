/*
 * Builds parts, scores and an all-checks menu for the tests: notes at volume 10, rests at volume
 * 0, and only the given parts in the score.
 */
namespace Solrivik.Tests;

/// <summary>
/// Scores built by hand: 4/4 and tempo 120 at tick 0, one part per key list, rests as key -1.
/// </summary>
public static class Scores
{
    public static Part Part(PartType type, params (int Key, int Length)[] notes)
    {
        var part = new Part { Type = type };
        part.SetID();
        // A negative key makes a rest; any other key makes a note at volume 10.
        part.Notes = notes.Select(n => new Note { Key = n.Key, Length = n.Length, Volume = n.Key < 0 ? 0 : 10, IsRest = n.Key < 0 }).ToList();
        return part;
    }

    public static Score New(params Part[] parts)
    {
        StringTable.Load();
        var score = new Score();
        score.SetInitialValue();
        // This drops the parts that SetInitialValue adds, so the score holds exactly the parts
        // passed in.
        score.Parts.Clear();
        score.Parts.AddRange(parts);
        return score;
    }

    public static MenubarModel AllChecks()
    {
        var menu = new MenubarModel();
        menu.SetInitialValue();
        // Every dissonance, chromatic, avoid-note, consecutive and hidden interval check is
        // switched on.
        menu.CheckDissonance = menu.CheckChromaticNote = menu.CheckAvoidNote = true;
        menu.CheckConsecutive8 = menu.CheckConsecutive5 = menu.CheckHidden8 = menu.CheckHidden5 = true;
        return menu;
    }
}
