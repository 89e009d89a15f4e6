/*
 * Checks ChordSearch against a two-quality chord dictionary: the chords it finds, how each
 * SearchCondition switch narrows them, and how Insert writes the chosen chord into the score. Each
 * test builds melody and chord parts with Scores and calls Find, either with a tick or with a note
 * Location. The test then reads the root-position names through Names, or checks the keys
 * directly. The last argument of Find is the song's transposition to C; it is 0 except in the
 * function test.
 */
using Xunit;

namespace Solrivik.Tests;

public class ChordSearchTests
{
    /// <summary>
    /// A chord dictionary loaded as the program loads chords.wsg, from a temporary file.
    /// </summary>
    private static ChordSettingModel LoadChords(params string[] lines)
    {
        // Load takes a path, so the lines go through a temporary file. The finally block deletes
        // that file even when Load throws.
        var path = Path.GetTempFileName();
        try
        {
            // Without the "format" and "2.0.0" header lines, Load returns no chords.
            File.WriteAllLines(path, new[] { "format", "2.0.0" }.Concat(lines));
            return ChordSettingFile.Load(path).Content;
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Holds only the major and minor triads, loaded once and shared by every test.
    /// </summary>
    private static readonly ChordSettingModel Chords = LoadChords("N,M,C,E,G", "N,m,C,Eb,G");

    /// <summary>
    /// The names of the root-position chords found, as the detector prints them.
    /// </summary>
    private static List<string> Names(List<ChordWithKey> chords)
        => chords.Where(c => c.InversionNth == 0).Select(c => ChordDetector.ToChordName(c.Keys[0], c.Name, false)).ToList();

    [Fact]
    public void FitsToAll_ListsTheChordsHoldingEverySoundingNote()
    {
        // E over C: C major and A minor both hold C and E, while G major lacks C.
        var score = Scores.New(Scores.Part(PartType.Melody, (52, 384)), Scores.Part(PartType.Chord, (48, 384)));

        var names = Names(ChordSearch.Find(score, 0, new SearchCondition(), Chords, 0));

        Assert.Contains("C M", names);
        Assert.Contains("A m", names);
        Assert.DoesNotContain("G M", names);
    }

    [Fact]
    public void DiatonicOnly_DropsChordsWithABlackKey()
    {
        // B over E: E major holds G sharp, a black key, so only the diatonic search drops it; E
        // minor (E G B) stays.
        var score = Scores.New(Scores.Part(PartType.Melody, (59, 384)), Scores.Part(PartType.Chord, (52, 384)));

        var all = Names(ChordSearch.Find(score, 0, new SearchCondition { DiatonicOnly = false }, Chords, 0));
        var diatonic = Names(ChordSearch.Find(score, 0, new SearchCondition { DiatonicOnly = true }, Chords, 0));

        Assert.Contains("E M", all);
        Assert.DoesNotContain("E M", diatonic);
        Assert.Contains("E m", diatonic);
    }

    [Fact]
    public void ForTop_PutsTheTargetNoteOnTop()
    {
        var score = Scores.New(Scores.Part(PartType.Melody, (55, 384)), Scores.Part(PartType.Chord, (48, 384)));

        // With G as the target note, the close C-E-G voicing comes back. G major (pitch classes 2,
        // 7, 11) does not, because it lacks the C sounding in the chord part.
        var found = ChordSearch.Find(score, new Location { Part = 0, Index = 0 }, true, new SearchCondition(), Chords, 0);

        Assert.Contains(found, c => c.Keys.SequenceEqual(new[] { 48, 52, 55 }));
        Assert.DoesNotContain(found, c => c.Keys.Select(Pitch.ToRelativeKey).Order().SequenceEqual(new[] { 2, 7, 11 }));
    }

    [Fact]
    public void TargetNoteStartFromCursor_LeavesOutNotesHeldFromBefore()
    {
        // The melody's D is held from tick 0. E and C both start at the cursor, tick 192.
        var score = Scores.New(Scores.Part(PartType.Melody, (50, 384)),
            Scores.Part(PartType.Chord, (-1, 192), (52, 192)), Scores.Part(PartType.Chord, (-1, 192), (48, 192)));

        // With the default condition only E and C count, so C major fits. Once the held D counts
        // too, C major no longer holds every note.
        var startingHere = Names(ChordSearch.Find(score, 192, new SearchCondition(), Chords, 0));
        var allSounding = Names(ChordSearch.Find(score, 192, new SearchCondition { TargetNoteStartFromCursor = false }, Chords, 0));

        Assert.Contains("C M", startingHere);
        Assert.DoesNotContain("C M", allSounding);
    }

    [Fact]
    public void FunctionAndDiatonicOnly_ReadTheChordInTheSongsKey()
    {
        // A song in G: TransposeToC 5 moves it into C, so D major is its dominant.
        var score = Scores.New(Scores.Part(PartType.Melody, (-1, 384)));
        var condition = new SearchCondition { Function = ChordFunction.Dominant };

        // The melody is a single rest, so only the function condition narrows the list.
        var names = Names(ChordSearch.Find(score, 0, condition, Chords, 5));

        Assert.Contains("D M", names);
        Assert.DoesNotContain("G M", names);
    }

    [Fact]
    public void Insert_WritesTheMissingTonesOverTheTargetNotesIntoANewChordPart()
    {
        // E lasts the first 192 ticks over a C held for the whole bar.
        var score = Scores.New(Scores.Part(PartType.Melody, (64, 192), (-1, 192)), Scores.Part(PartType.Chord, (48, 384)));
        var condition = new SearchCondition();
        var chord = ChordSearch.Find(score, 0, condition, Chords, 0).First(c => c.Keys.SequenceEqual(new[] { 48, 52, 55 }));

        // The span covers the E's 192 ticks. Because C and E already sound, only the G (55) is
        // written, followed by a rest, into a new third part. The existing chord part is left as
        // it was.
        var (start, length) = ChordSearch.GetSpan(score, 0, condition);
        ChordSearch.Insert(score, chord, start, length, 80, () => new Rgb());

        Assert.Equal(3, score.Parts.Count);
        Assert.Equal(PartType.Chord, score.Parts[2].Type);
        Assert.Equal(new[] { (55, 192), (-1, 192) }, score.Parts[2].Notes.Select(n => (n.Key, n.Length)));
        Assert.Equal(new[] { (48, 384) }, score.Parts[1].Notes.Select(n => (n.Key, n.Length)));
    }
}
