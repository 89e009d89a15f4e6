/*
 * Checks that key names and pitch names come from the string table, that an unknown resource key
 * throws, and that MML parsing supplies a default tempo.
 */
namespace Solrivik.Tests;

public class ResourcesTests
{
    private static Score Scale(params int[] keys) =>
        Scores.New(Scores.Part(PartType.Melody, keys.Select(k => (k, 96)).ToArray()));

    [Fact]
    public async Task KeyDetectionNamesTheKeyFromTheStringTable()
    {
        // A C major scale gives a transpose delta of 0. A D major scale gives -2, the shift that
        // brings D down to C.
        var c = await KeyDetection.ExecuteAsync(Scale(48, 50, 52, 53, 55, 57, 59, 60), KeyDetectionMode.Auto, 0, new CancellationTokenSource());
        Assert.Equal((Resources.Get("CMajor"), 0), (c.Name, c.TransposeDelta));
        var d = await KeyDetection.ExecuteAsync(Scale(50, 52, 54, 55, 57, 59, 61, 62), KeyDetectionMode.Auto, 0, new CancellationTokenSource());
        Assert.Equal((Resources.Get("DMajor"), -2), (d.Name, d.TransposeDelta));
    }

    [Fact]
    public void PitchNamesComeFromTheTableAndAMissingKeyIsAnError()
    {
        StringTable.Load();
        Assert.Equal($"{Resources.Get("KeyC")} ({Resources.Get("KeyDFixed")})", Pitch.ToName(2, true, 10));
        Assert.Throws<KeyNotFoundException>(() => Resources.Get("NoSuchKey"));
    }

    [Fact]
    public void MmlParseGivesPartsWithTheirNotesAndTheDefaultTempo()
    {
        StringTable.Load();
        // "o4c" parses to key 48 here. With no tempo command, tick 0 gets tempo 120.
        var parts = Mml.Parse("MML@v10o4c4e4g4,o3c1;", out var tempos);
        Assert.Equal(2, parts.Count);
        Assert.Equal([48, 52, 55], parts[0].Notes.Where(n => !n.IsRest).Select(n => n.Key));
        Assert.Equal(120, tempos[0]);
    }
}
