/*
 * Checks that a score saved as .txt loads back with the same notes, tempos and first beat. It also
 * checks how Track.Generate spreads parts of each type over the slots of its tracks.
 */
using Xunit;
using static Solrivik.Tests.MmlTests;

namespace Solrivik.Tests;

public class ScoreFileTests
{
    [Fact]
    public void TxtSaveThenLoadKeepsNotesAndTempos()
    {
        StringTable.Load();
        var score = new Score();
        score.SetInitialValue();
        score.Parts[0].Notes = [N(60, 96, 10), R(96), N(67, 192, 4), R(384)];
        score.Parts[1].Notes = [R(192), N(52, 384), R(192)];
        score.Tempos.Add(384, 90);
        // A random name with the .txt extension in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".txt");

        new TxtFile { Score = score }.Save(path);
        var loaded = TxtFile.Load(path).Score;
        File.Delete(path);

        // Notes drops trailing rests, so the trailing 384-tick rest in part 0 is not compared. Of
        // the beats, only the one at tick 0 is checked.
        Assert.Equal(score.Parts.Select(Notes), loaded.Parts.Select(Notes));
        Assert.Equal(score.Tempos, loaded.Tempos);
        Assert.Equal(score.Beats[0], loaded.Beats[0]);
    }

    [Fact]
    public void TrackGenerateFillsTheFirstFreeSlotOfEachType()
    {
        StringTable.Load();
        var score = new Score();
        // The melody and chorus come after the chords have opened a second track.
        score.Parts = new[] { PartType.Chord, PartType.Chord, PartType.Root, PartType.Melody, PartType.Chorus }
            .Select((type, i) => new Part { Type = type, Name = i.ToString() }).ToList();

        // The two chord parts fill Chord1 and Chord2 of the first track, with the melody and
        // chorus beside them. The root part goes to the Melody slot of a second track.
        var tracks = Track.Generate(score);
        // As an MML import or a .mmi file types them: the first channel, with the tempo, is filled.
        score.Parts = score.Parts.Take(3).Select(p => new Part { Type = PartType.Chord, Name = p.Name }).ToList();
        // With three chord parts only, the first one takes the Melody slot and the other two take
        // Chord1 and Chord2.
        var chordsOnly = Track.Generate(score);

        static string Slots(Track t) => string.Join(",", new[] { t.Melody, t.Chord1, t.Chord2, t.Chorus }.Select(p => p?.Name ?? "-"));
        Assert.Equal(["3,0,1,4", "2,-,-,-"], tracks.Select(Slots));
        Assert.Equal(["0,1,2,-"], chordsOnly.Select(Slots));
    }
}
