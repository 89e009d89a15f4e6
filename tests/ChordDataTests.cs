using Xunit;

namespace Solrivik.Tests;

// Saves by relative name in a working folder of its own, so it runs apart from SoundTests.
[Collection("Working folder")]
public class ChordDataTests
{
    private static string Shipped(string name) => Path.Combine(AppContext.BaseDirectory, name);

    [Fact]
    public void ShippedChordsLoadEveryLineWithItsInversionsAndOmissions()
    {
        var lines = File.ReadAllLines(Shipped("chords.wsg")).Skip(2);
        var chords = ChordSettingFile.Load(Shipped("chords.wsg")).Content.Chords;

        // A line with an unknown pitch name is dropped whole, so every name coming back means every pitch was read.
        Assert.Equal(lines.Select(l => l.Split(',')[1]), chords.Select(c => c.Base.Name));
        Assert.Contains(chords, c => c.Base.IsFavorite);
        // Two qualities with one shape would leave detection to the first of them.
        Assert.Equal(chords.Count, chords.Select(c => string.Join(",", c.Base.Distances)).Distinct().Count());
        Assert.All(chords, c =>
        {
            Assert.Equal(0, c.Base.Root);
            Assert.InRange(c.Base.Distances.Sum(), 1, 11);
            Assert.Equal(c.Base.Distances.Count > 1 ? c.Base.Distances.Count : 0, c.Inversions.Count);
            Assert.Equal(c.Base.Distances.Count > 2, c.Omissions.Count > 0);
        });
    }

    [Fact]
    public void ShippedProgressionsLoadEveryChordNamedAsTheDetectorPrintsIt()
    {
        var lines = File.ReadAllLines(Shipped("progressions.wsg"));
        var progressions = ProgressionSettingFile.Load(Shipped("progressions.wsg")).Content.Progressions;
        var qualities = ChordSettingFile.Load(Shipped("chords.wsg")).Content.Chords.Select(c => c.Base);

        Assert.Equal(lines.Count(l => l == "progression"), progressions.Count);
        var chords = progressions.SelectMany(p => p.Chords).ToList();
        // A chord with an unknown root is skipped, one with an unknown note loses a distance.
        Assert.Equal(lines.Count(l => l == "chord"), chords.Count);
        Assert.All(chords, c =>
        {
            var quality = qualities.Single(q => q.Distances.SequenceEqual(c.Distances)).Name;
            // With OmmitM on (the default) the detector drops the "M" of a major triad.
            Assert.Equal(Pitch.ToChordRootName(c.Root) + (quality == "M" ? "" : " " + quality), c.Name);
        });
    }

    [Fact]
    public void ChordsFileLoadsAFavouriteWithItsInversionsAndNothingUnderAWrongHeader()
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, ["format", "2.0.0", "F,M,C,E,G"]);
        var chord = Assert.Single(ChordSettingFile.Load(file).Content.Chords);
        File.WriteAllLines(file, ["format", "1.0.0", "F,M,C,E,G"]);
        var wrongHeader = ChordSettingFile.Load(file).Content.Chords;
        File.Delete(file);

        Assert.True(chord.Base.IsFavorite);
        Assert.Equal([4, 3], chord.Base.Distances);
        Assert.Equal([[3, 5], [5, 4]], chord.Inversions.Select(i => i.Distances));
        Assert.Empty(wrongHeader);
    }

    [Fact]
    public void OmissionsOfAnInversionNameTheToneTheyLeaveOut()
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, ["format", "2.0.0", "F,7,C,E,G,Bb"]);
        var chord = Assert.Single(ChordSettingFile.Load(file).Content.Chords);
        File.Delete(file);

        // The first inversion is E G Bb C: each label names the tone that is left out.
        var firstInversion = chord.Omissions.Where(o => o.InversionNth == 1).Take(4).Select(o => o.Name + " " + string.Join(",", o.Distances));
        Assert.Equal(["7 -Root 3,3", "7 -3rd 3,2", "7 -5th 6,2", "7 -7th 3,5"], firstInversion);
        // Each inversion and omission stacks its distances on its root, its own lowest tone, so
        // it sounds tones of C7 only.
        Assert.All(chord.Inversions.Concat(chord.Omissions), c =>
            Assert.Subset(new HashSet<int> { 0, 4, 7, 10 }, ChordWriter.ToKeys(c.Root, c.Distances).Select(Pitch.ToRelativeKey).ToHashSet()));
    }

    [Fact]
    public void SettingsFilesLoadWhatTheySavedAndAFailedSaveIsNotSilent()
    {
        // Both files are saved under their names in the working folder, so a folder of its own is
        // taken for them.
        var before = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        try
        {
            var chords = new ChordSettingModel();
            chords.Chords.Add(ChordExploder.Explode(new Chord { Name = "7,9", Distances = { 4, 3, 3, 4 } }));
            new ChordSettingFile { Content = chords }.Save();
            var ninth = Assert.Single(ChordSettingFile.Load().Content.Chords).Base;
            Assert.Equal("7,9", ninth.Name);
            Assert.Equal([4, 3, 3, 4], ninth.Distances);

            // A lone root, then a whole progression after it.
            var progressions = new ProgressionSettingModel();
            progressions.Progressions.Add(new ChordProgression { Name = "I", Chords = { new Chord { Name = "C", Root = 48 } } });
            progressions.Progressions.Add(new ChordProgression { Name = "V", Chords = { new Chord { Name = "G", Root = 55, Distances = { 4, 3 } } } });
            new ProgressionSettingFile { Content = progressions }.Save();
            Assert.Equal(progressions, ProgressionSettingFile.Load().Content);

            File.Delete(ProgressionSettingFile.FileName);
            Directory.CreateDirectory(ProgressionSettingFile.FileName);
            Assert.ThrowsAny<Exception>(() => new ProgressionSettingFile { Content = progressions }.Save());
        }
        finally
        {
            var folder = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(before);
            Directory.Delete(folder, true);
        }
    }
}
