/*
 * Writes small UST files to temporary paths and checks how UstFile reads them and merges them into
 * a score. AddTo appends a Melody part whose notes turn lyrics into comments, treat lyric R as a
 * rest and end with rests matching the other parts' length. It also takes the file's tempo only
 * when no other tempo is set. Loading refuses keys outside the piano roll and files with no notes,
 * reads lyrics by the named charset or Shift-JIS, and rounds off-grid lengths.
 */
using System.IO;
using System.Text;
using Solrivik.Ust;

namespace Solrivik.Tests;

public class UstTests
{
    /// <summary>
    /// Writes a UST with the given [#SETTING] lines and one numbered section per (Length, NoteNum,
    /// Lyric), in the given encoding, and returns its path.
    /// </summary>
    private static string WriteUst(Encoding encoding, string[] header, params (int Length, int NoteNum, string Lyric)[] notes)
    {
        // Sections go in order: version, the caller's header lines, one four-digit numbered
        // section per note, then the track end.
        var lines = new List<string> { "[#VERSION]", "UST Version1.2" };
        lines.AddRange(header);
        for (int i = 0; i < notes.Length; i++)
            lines.AddRange([$"[#{i:0000}]", $"Length={notes[i].Length}", $"Lyric={notes[i].Lyric}", $"NoteNum={notes[i].NoteNum}"]);
        lines.Add("[#TRACKEND]");
        var path = Path.GetTempFileName();
        // Lines are joined with CRLF; UTF8Encoding(false) in the charset test writes no byte order
        // mark.
        File.WriteAllBytes(path, encoding.GetBytes(string.Join("\r\n", lines) + "\r\n"));
        return path;
    }

    private static string WriteUst(params (int Length, int NoteNum, string Lyric)[] notes)
        => WriteUst(Encoding.ASCII, ["[#SETTING]", "Tempo=100"], notes);

    [Fact]
    public void ImportAddsAMelodyPartWithLyricsAsCommentsAndTheFileTempo()
    {
        var score = Scores.New(Scores.Part(PartType.Chord, (-1, 384)));

        // Lengths shrink fivefold and keys drop by 24: 480 at 60 becomes 96 ticks at 36, and "i"
        // starts at 96 + 48 = 144. The last argument, 10, shows up as each note's volume.
        UstFile.Load(WriteUst((480, 60, "a"), (240, 60, "R"), (240, 62, "i"))).AddTo(score, new Part(), 10);

        var part = score.Parts[^1];
        Assert.Equal(PartType.Melody, part.Type);
        Assert.Equal(["36:96:10", "r:48", "38:48:10"], part.Notes.Take(3).Select(n => n.IsRest ? "r:" + n.Length : $"{n.Key}:{n.Length}:{n.Volume}"));
        // Padded with rests to the other parts' length.
        Assert.True(part.Notes.Skip(3).All(n => n.IsRest));
        Assert.Equal(BucketModel.CountTotalTicks(score.Parts[0]), BucketModel.CountTotalTicks(part));
        Assert.Equal(new SortedDictionary<int, string> { { 0, "a" }, { 144, "i" } }, score.Comments);
        Assert.Equal(new SortedDictionary<int, int> { { 0, 100 } }, score.Tempos);
    }

    [Fact]
    public void ATempoTheUserSetIsKept()
    {
        var score = Scores.New(Scores.Part(PartType.Chord, (-1, 384)));
        // Because the score already holds a tempo at 384, the file's 100 is not applied and tick 0
        // keeps 120.
        score.Tempos[384] = 90;

        UstFile.Load(WriteUst((480, 60, "a"))).AddTo(score, new Part(), 10);

        Assert.Equal(new SortedDictionary<int, int> { { 0, 120 }, { 384, 90 } }, score.Tempos);
    }

    [Fact]
    public void KeysOutsideThePianoRollAndFilesWithoutNotesAreRefused()
    {
        // Fills Resources.Strings before the refused loads; the first assertion reads the
        // exception message.
        StringTable.Load();
        Assert.Contains("140", Assert.Throws<InvalidDataException>(() => UstFile.Load(WriteUst((480, 140, "a")))).Message);
        Assert.Throws<InvalidDataException>(() => UstFile.Load(WriteUst((480, 23, "a"))));
        Assert.Throws<InvalidDataException>(() => UstFile.Load(WriteUst()));
    }

    [Fact]
    public void LyricsAreShiftJisUnlessTheFileNamesItsCharset()
    {
        StringTable.Load();
        // Shift-JIS needs the code pages provider on .NET, which is otherwise missing.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // An empty header means no Charset line, so the default Shift-JIS decoding is used.
        var shiftJis = WriteUst(Encoding.GetEncoding("shift_jis"), [], (480, 60, "あ"));
        var utf8 = WriteUst(new UTF8Encoding(false), ["Charset=UTF-8"], (480, 60, "あ"));

        Assert.Equal("あ", UstFile.Load(shiftJis).Lyrics[0]);
        Assert.Equal("あ", UstFile.Load(utf8).Lyrics[0]);
    }

    [Fact]
    public void LengthsOffTheGridRoundAtEachNoteEnd()
    {
        StringTable.Load();
        // 242 and 238 end at 48.4 and 96 ticks; a 3-tick note rounds to nothing and is dropped.
        var file = UstFile.Load(WriteUst((242, 60, "a"), (238, 62, "i"), (3, 64, "u"), (480, 64, "e")));

        // Each length is the rounded end minus the rounded start, so the two off-grid notes still
        // total 96 ticks, like their 480 raw units.
        Assert.Equal([48, 48, 96], file.Notes.Select(n => n.Length));
        Assert.Equal([0, 48, 96], file.Lyrics.Keys);
    }
}
