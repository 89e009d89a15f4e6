/*
 * Saves a score with two parts, a tempo change and a comment, then checks that loading the file
 * gives an equal score.
 */
namespace Solrivik.Tests;

public class WdfFileTests
{
    [Fact]
    public void SavedScoreLoadsBackEqual()
    {
        var score = Scores.New(
            Scores.Part(PartType.Melody, (48, 96), (-1, 96), (52, 192)),
            Scores.Part(PartType.Chord, (40, 384)));
        score.Tempos[192] = 90;
        score.Comments[96] = "la";
        var path = Path.GetTempFileName();
        try
        {
            new WdfFile { Score = score }.Save(path);
            Assert.Equal(score, WdfFile.Load(path).Score);
        }
        finally
        {
            // The temporary file is deleted even when saving, loading or the assertion fails.
            File.Delete(path);
        }
    }
}
