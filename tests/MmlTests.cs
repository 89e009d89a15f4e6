/*
 * Checks that MML text made by Mml.ToMml parses back, through Mml.Parse, to the same notes, rests,
 * volumes and tempos, including the optimized form. It also checks that MmlMeasure reports
 * per-part sizes and returns null when cancelled. Parts are compared through Notes, so trailing
 * rests never count.
 */
using Xunit;

namespace Solrivik.Tests;

public class MmlTests
{
    /// <summary>
    /// Volume defaults to 8 when none is given.
    /// </summary>
    public static Note N(int key, int length, int volume = 8) => new Note { Key = key, Length = length, Volume = volume };

    /// <summary>
    /// A rest is marked both by IsRest and by key -1.
    /// </summary>
    public static Note R(int length) => new Note { IsRest = true, Key = -1, Length = length };

    public static Part P(PartType type, params Note[] notes) => new Part { Type = type, Notes = notes.ToList() };

    /// <summary>
    /// The part as "key:length:volume" and "r:length", without its trailing rests, which MML
    /// drops and Parse pads.
    /// </summary>
    public static string Notes(Part part)
    {
        // For example, a note of key 60, length 96 and volume 10 becomes "60:96:10", and a 48-tick
        // rest becomes "r:48".
        var notes = part.Notes.Select(n => n.IsRest ? "r:" + n.Length : n.Key + ":" + n.Length + ":" + n.Volume).ToList();
        while (notes.Count > 0 && notes[^1].StartsWith("r"))
            notes.RemoveAt(notes.Count - 1);
        return string.Join(" ", notes);
    }

    /// <summary>
    /// Only the first part carries the tempo map; every other part gets an empty one.
    /// </summary>
    private static List<SortedDictionary<int, int>> FirstPartTempos(int parts, SortedDictionary<int, int> tempos)
        => Enumerable.Range(0, parts).Select(i => i == 0 ? tempos : new SortedDictionary<int, int>()).ToList();

    [Fact]
    public void ToMmlThenParseKeepsNotesVolumesRestsAndTempos()
    {
        StringTable.Load();
        // Lengths such as 35 and 144 are not plain powers of two, and the chord part starts with a
        // rest.
        var parts = new List<Part>
        {
            P(PartType.Melody, N(60, 96, 10), R(48), N(64, 144, 3), N(31, 35), R(96), N(72, 96)),
            P(PartType.Chord, R(96), N(48, 192, 12)),
        };
        // The map is keyed by tick, with the tempo as the value.
        var tempos = new SortedDictionary<int, int> { { 0, 120 }, { 144, 150 }, { 360, 90 } };

        var parsed = Mml.Parse(Mml.ToMml(parts, FirstPartTempos(2, tempos)), out var parsedTempos);

        Assert.Equal(parts.Select(Notes), parsed.Select(Notes));
        Assert.Equal(tempos, parsedTempos);
    }

    [Fact]
    public void TempoChangesAfterTheLastNoteSurviveToMml()
    {
        StringTable.Load();
        // The change falls on the first tick of the trailing rest, past every BPM number.
        var part = P(PartType.Melody, N(60, 384), R(768));
        var tempos = new SortedDictionary<int, int> { { 0, 120 }, { 384, 100 } };

        Mml.Parse(Mml.ToMml([part], [tempos]), out var parsedTempos);

        Assert.Equal(tempos, parsedTempos);
    }

    [Fact]
    public void OptimizedMmlIsShorterAndParsesToTheSameParts()
    {
        StringTable.Load();
        // Repeated volumes and lengths, a three-octave leap, a dotted note, ties and a tied rest.
        var parts = new List<Part>
        {
            P(PartType.Melody, N(60, 48), N(62, 48), N(64, 48, 5), N(100, 48, 5), N(62, 72), N(61, 35), R(35), N(65, 48), R(96)),
            P(PartType.Chord, R(48), N(40, 48), N(43, 48), N(47, 48)),
        };
        // Tick 393 lies 11 ticks into the melody's trailing rest, not on a note boundary.
        var tempos = FirstPartTempos(2, new SortedDictionary<int, int> { { 0, 120 }, { 393, 140 } });

        var plain = Mml.ToMml(parts, tempos);
        var optimized = Mml.ToMml(parts, tempos, true);

        Assert.True(optimized.Length < plain.Length, optimized + " / " + plain);
        var fromPlain = Mml.Parse(plain, out var plainTempos);
        var fromOptimized = Mml.Parse(optimized, out var optimizedTempos);
        // Both texts are parsed and compared with each other, not with the original parts.
        Assert.Equal(fromPlain.Select(Notes), fromOptimized.Select(Notes));
        Assert.Equal(plainTempos, optimizedTempos);
    }

    [Fact]
    public async Task MmlMeasureGivesEachPartsSizesAndNullWhenCancelled()
    {
        StringTable.Load();
        var score = new Score();
        score.SetInitialValue();
        // Shorter than its 120 BPM in ticks, which once made the count fail.
        score.Parts[0].Notes = [N(60, 48), N(62, 48)];
        score.Tempos.Add(48, 90);

        // The default score gives one size per part, three here.
        var sizes = await MmlMeasure.ExecuteAsync(score, new CancellationTokenSource());

        Assert.Equal(3, sizes.Count);
        // The size without tempo is the length of the part's MML event minus its "MMLEVENT@"
        // prefix. The tempo change at tick 48 makes the size with tempo larger. Part 1 keeps only
        // its default rests and measures 0.
        Assert.Equal(Mml.ToMmlEvent(score.Parts[0], true).Length - "MMLEVENT@".Length, sizes[0].SizeWithoutTempo);
        Assert.True(sizes[0].SizeWithTempo > sizes[0].SizeWithoutTempo);
        Assert.Equal(0, sizes[1].SizeWithoutTempo);
        var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.Null(await MmlMeasure.ExecuteAsync(score, cancelled));
    }
}
