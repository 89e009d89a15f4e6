/*
 * Checks the avoid-note check, the degree ruler and chord auto-complete against small scores built
 * by hand. Each test builds a default score, turns on the menu switch the tool reads, awaits the
 * tool's ExecuteAsync and compares the keys, starts or candidates it returns. Ticks follow the
 * scores used here: 96 for a quarter, 384 for a 4/4 bar, 288 for a 3/4 bar.
 */
using Xunit;

namespace Solrivik.Tests;

public class AnalysisTests
{
    /// <summary>
    /// E is four semitones above C, and F one semitone above E; E - 12 below is the E an octave
    /// down, key 52.
    /// </summary>
    private const int C = 60, E = 64, F = 65, G = 67;

    /// <summary>
    /// A default score (4/4, tempo 120) with the given notes set over the first rests of the parts.
    /// </summary>
    private static Score ScoreWith(params (int part, int index, int key, bool selected)[] notes)
    {
        StringTable.Load();
        var score = new Score();
        score.SetInitialValue();
        foreach (var (part, index, key, selected) in notes)
            score.Parts[part].Notes[index] = new Note { Key = key, Length = 384, Volume = 100, Selected = selected };
        return score;
    }

    private static MenubarModel Menu()
    {
        var menu = new MenubarModel();
        menu.SetInitialValue();
        return menu;
    }

    /// <summary>
    /// E sounds in part 1 under the melody. In C major, F (a semitone above the third) is flagged
    /// and G is not.
    /// </summary>
    [Theory]
    [InlineData(F, true)]
    [InlineData(G, false)]
    public async Task AvoidNoteFlagsTheSemitoneAboveTheThirdInCMajor(int melody, bool flagged)
    {
        var score = ScoreWith((0, 0, melody, false), (1, 0, E, false));
        var menu = Menu();
        menu.CheckAvoidNote = true;

        var avoids = await AvoidNoteVerifier.ExecuteAsync(score, menu, KeyDetectionMode.CMajor, new());

        Assert.Equal(flagged ? [melody] : [], avoids.Locations.Select(l => l.Key));
    }

    [Fact]
    public async Task DegreeRulerMarksTheThirdAboveAndBelowTheOneSelectedNote()
    {
        var menu = Menu();
        menu.DegreeRulerEnabled = true;

        // With one selected C at tick 384, the ruler marks the E above and the E below at that
        // tick. With two selected notes it marks nothing.
        var one = await DegreeRuler.ExecuteAsync(ScoreWith((0, 1, C, true)), menu, 0, new());
        var two = await DegreeRuler.ExecuteAsync(ScoreWith((0, 1, C, true), (0, 2, E, true)), menu, 0, new());

        Assert.Equal([(E, 384), (E - 12, 384)], one.Locations.Select(l => (l.Key, l.Start)));
        Assert.Empty(two.Locations);
    }

    /// <summary>
    /// From C the fourth is F (65). From F it is B (71), six semitones up, because B flat is not in
    /// C major.
    /// </summary>
    [Theory]
    [InlineData(C, F)]
    [InlineData(F, F + 6)]
    public async Task DegreeRulerFourthStaysInTheKey(int selected, int fourth)
    {
        var menu = Menu();
        menu.DegreeRulerEnabled = true;
        menu.RulerDegree = 4;

        var ruler = await DegreeRuler.ExecuteAsync(ScoreWith((0, 1, selected, true)), menu, 0, new());

        Assert.Equal([fourth, fourth - 12], ruler.Locations.Select(l => l.Key));
    }

    [Fact]
    public async Task AutoCompleteOffersChordsHoldingTheBarsNoteJustBelowIt()
    {
        // An E alone in bar 0 gives candidates such as A minor (lowest pitch class 9) and C major
        // (0). Every candidate is centred on E, and its top key lies in the octave just below it,
        // 52 to 63.
        var candidates = await AutoComplete.ExecuteAsync(ScoreWith((0, 0, E, false)), 0, 0, -1, new());

        Assert.Contains(candidates, c => c.Name == "m" && c.Keys[0] % 12 == 9);
        Assert.Contains(candidates, c => c.Name == "M" && c.Keys[0] % 12 == 0);
        Assert.All(candidates, c =>
        {
            Assert.Equal(E, c.CenterKey);
            Assert.InRange(c.Keys.Max(), E - 12, E - 1);
        });
    }

    [Fact]
    public async Task AutoCompleteCentersOnTheBarsMostHeldPitchClassInTheBarsOwnTime()
    {
        // C4 and C5 together outlast E4: the chords are chosen around C, and the center key is a C.
        var octaves = Scores.New(Scores.Part(PartType.Melody, (48, 96), (60, 96), (52, 150), (-1, 42)));
        // Keys 48 and 60 sound for 192 ticks together against 150 for E. The centre key comes out
        // as 48, the lower C.
        var aroundC = await AutoComplete.ExecuteAsync(octaves, 0, 0, -1, new());
        Assert.NotEmpty(aroundC);
        Assert.All(aroundC, c => Assert.Equal(48, c.CenterKey));

        // A 3/4 bar starting at the cursor holds E alone; the C after it lies in the next bar.
        var threeFour = Scores.New(Scores.Part(PartType.Melody, (-1, 384), (52, 96), (-1, 192), (48, 288)));
        // The beat change at tick 384 makes that bar 288 ticks long: E (96 ticks) and a 192-tick
        // rest. The C therefore starts at 672, in the next bar.
        threeFour.Beats[384] = new Beat { Numerator = Numerator._3, Denominator = Denominator._4 };
        var aroundE = await AutoComplete.ExecuteAsync(threeFour, 384, 0, -1, new());
        Assert.NotEmpty(aroundE);
        Assert.All(aroundE, c => Assert.Equal(52, c.CenterKey));
    }
}
