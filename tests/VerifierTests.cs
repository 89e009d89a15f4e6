namespace Solrivik.Tests;

public class VerifierTests
{
    [Fact]
    public async Task ParallelOctaveIsFoundAndContraryMotionIsNot()
    {
        // C-D over C-D an octave apart: one parallel octave, no fifth.
        var parallel = Scores.New(
            Scores.Part(PartType.Melody, (48, 96), (50, 96)),
            Scores.Part(PartType.Chord, (36, 96), (38, 96)));
        var found = await ConsecutiveHiddenVerifier.ExecuteAsync(parallel, Scores.AllChecks(), new CancellationTokenSource());
        var octave = Assert.Single(found.Consecutive8.Locations);
        Assert.Equal((50, 38, 96), (octave.Key1, octave.Key2, octave.Start1));
        Assert.Empty(found.Consecutive5.Locations);

        // The lower voice moves down to B: contrary motion, nothing parallel.
        var contrary = Scores.New(
            Scores.Part(PartType.Melody, (48, 96), (50, 96)),
            Scores.Part(PartType.Chord, (36, 96), (35, 96)));
        var none = await ConsecutiveHiddenVerifier.ExecuteAsync(contrary, Scores.AllChecks(), new CancellationTokenSource());
        Assert.Empty(none.Consecutive8.Locations);
        Assert.Empty(none.Consecutive5.Locations);

        // Drums alone: no voice to compare, so nothing is found.
        var drums = Scores.New(Scores.Part(PartType.NoScale, (36, 96), (38, 96)));
        var nothing = await ConsecutiveHiddenVerifier.ExecuteAsync(drums, Scores.AllChecks(), new CancellationTokenSource());
        Assert.Empty(nothing.Hidden8.Locations);
    }

    [Fact]
    public async Task DissonanceFlagsASecondAndNotAThird()
    {
        var second = Scores.New(Scores.Part(PartType.Melody, (50, 96)), Scores.Part(PartType.Chord, (48, 96)));
        var found = await DissonantVerifier.ExecuteAsync(second, Scores.AllChecks(), new CancellationTokenSource());
        var location = Assert.Single(found.Locations);
        // The clash lasts as long as the two notes, 96 ticks.
        Assert.Equal((50, 48, 0, 96), (location.Key1, location.Key2, location.Start, location.Length));

        var third = Scores.New(Scores.Part(PartType.Melody, (52, 96)), Scores.Part(PartType.Chord, (48, 96)));
        Assert.Empty((await DissonantVerifier.ExecuteAsync(third, Scores.AllChecks(), new CancellationTokenSource())).Locations);
    }

    [Fact]
    public async Task OutOfKeyCheckFlagsCSharpInCMajor()
    {
        var score = Scores.New(Scores.Part(PartType.Melody, (48, 96), (49, 96), (-1, 96), (50, 96)));
        var found = await ChromaticNoteVerifier.ExecuteAsync(score, 0, Scores.AllChecks(), new CancellationTokenSource());
        var location = Assert.Single(found.Locations);
        Assert.Equal((0, 1), (location.Part, location.Index));
    }

    [Fact]
    public void TempoCheckFindsATempoChangeInsideAHeldNote()
    {
        // Bar 0 is empty, bar 1 holds a whole note; a tempo change at its third beat falls inside it.
        var score = Scores.New(Scores.Part(PartType.Melody, (-1, 384), (48, 384)));
        score.Tempos[384 + 192] = 100;
        Assert.Equal(1, TempoChecker.GetBarOfInvalidTempo(score.Parts[0], score.Tempos, score.Beats));

        score.Tempos.Remove(384 + 192);
        score.Tempos[384] = 100;
        Assert.Equal(-1, TempoChecker.GetBarOfInvalidTempo(score.Parts[0], score.Tempos, score.Beats));
    }
}
