/*
 * Checks two score edits against small scores, reading keys back through BucketModel. Transposer
 * shifts keys by semitones and skips rests; one note out of range leaves every note unchanged, and
 * a selection limits the shift to selected notes. ProgressionWriter fills Chord parts with a
 * progression, adding Chord parts when a chord has more notes and lengthening every part to fit.
 */
using Xunit;

namespace Solrivik.Tests;

public class TransposeAndProgressionTests
{
    /// <summary>
    /// Parts are flattened in order, so each expected array lists the first part's keys, then the
    /// next part's.
    /// </summary>
    private static int[] Keys(Score score) => score.Parts.SelectMany(p => p.Notes).Select(n => n.Key).ToArray();

    [Fact]
    public void Transpose_MovesEveryNote()
    {
        var score = Scores.New(Scores.Part(PartType.Melody, (60, 96), (64, 96), (-1, 96), (67, 96)));

        // Each key rises by 2 (60 to 62, 64 to 66, 67 to 69), while the -1 rest stays -1.
        Assert.True(Transposer.Transpose(score, 2));

        Assert.Equal(new[] { 62, 66, -1, 69 }, Keys(score));
    }

    [Fact]
    public void Transpose_OutOfRange_ChangesNothing()
    {
        var score = Scores.New(Scores.Part(PartType.Melody, (60, 96), (5, 96)));

        // Key 5 would drop to -7, so the call returns false and even key 60 keeps its value.
        Assert.False(Transposer.Transpose(score, -12));

        Assert.Equal(new[] { 60, 5 }, Keys(score));
    }

    [Fact]
    public void Transpose_WithASelection_MovesOnlyTheSelectedNotes()
    {
        var score = Scores.New(Scores.Part(PartType.Melody, (60, 96), (64, 96)), Scores.Part(PartType.Chord, (5, 192)));
        // Only key 64 is selected, so it alone moves, to 52.
        score.Parts[0].Notes[1].Selected = true;

        // Key 5 is not selected, so going down an octave is allowed.
        Assert.True(Transposer.Transpose(score, -12));

        Assert.Equal(new[] { 60, 52, 5 }, Keys(score));
    }

    /// <summary>
    /// The keys of the Chord parts at the tick, first Chord part first; -1 for a rest.
    /// </summary>
    private static int[] ChordKeysAt(Score score, int tick)
        => score.Parts.Where(p => p.Type == PartType.Chord)
            .Select(p => BucketModel.PartToBucket(p.Notes)[tick]?.Key ?? -1).ToArray();

    /// <summary>
    /// Distances stack from the root, so root 48 with 4 and 3 yields keys 48, 52 and 55.
    /// </summary>
    private static Chord MakeChord(int root, params int[] distances)
        => new() { Name = "", Root = root, Distances = distances.ToList() };

    [Fact]
    public void WriteProgression_AddsChordPartsAndBars()
    {
        var score = Scores.New(Scores.Part(PartType.Melody, (72, 768)), Scores.Part(PartType.Chord, (-1, 768)));
        var progression = new ChordProgression { Chords = { MakeChord(48, 4, 3), MakeChord(55, 4, 3) } };

        // With 1 and 1, the first chord starts at tick 384 and each chord lasts 384 ticks, so two
        // chords end at tick 1152.
        ProgressionWriter.Write(score, progression, 1, 1, 80, () => new Rgb());

        Assert.Equal(4, score.Parts.Count);
        // The Melody part, at 768 ticks, is lengthened along with the two added Chord parts.
        Assert.All(score.Parts, p => Assert.Equal(1152, BucketModel.CountTotalTicks(p)));
        Assert.Equal(new[] { -1, -1, -1 }, ChordKeysAt(score, 383));
        Assert.Equal(new[] { 48, 52, 55 }, ChordKeysAt(score, 384));
        Assert.Equal(new[] { 48, 52, 55 }, ChordKeysAt(score, 767));
        Assert.Equal(new[] { 55, 59, 62 }, ChordKeysAt(score, 768));
        Assert.Equal(new[] { 55, 59, 62 }, ChordKeysAt(score, 1151));
    }

    [Fact]
    public void WriteProgression_RestsInChordPartsAChordDoesNotUse()
    {
        var score = Scores.New(Scores.Part(PartType.Chord, (60, 1536)), Scores.Part(PartType.Chord, (60, 1536)),
            Scores.Part(PartType.Chord, (60, 1536)), Scores.Part(PartType.Chord, (60, 1536)));
        // The first chord has four notes (48, 52, 55, 58) and fills all four parts; the second has
        // three, so the fourth part rests.
        var progression = new ChordProgression { Chords = { MakeChord(48, 4, 3, 3), MakeChord(53, 4, 3) } };

        // With 0 and 2, chords start at tick 0 and each lasts 768 ticks.
        ProgressionWriter.Write(score, progression, 0, 2, 80, () => new Rgb());

        Assert.Equal(4, score.Parts.Count);
        Assert.Equal(new[] { 48, 52, 55, 58 }, ChordKeysAt(score, 767));
        Assert.Equal(new[] { 53, 57, 60, -1 }, ChordKeysAt(score, 768));
        Assert.Equal(new[] { 53, 57, 60, -1 }, ChordKeysAt(score, 1535));
    }
}
