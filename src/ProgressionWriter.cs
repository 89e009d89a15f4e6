using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrivik;

/// <summary>
/// Writes a chord progression into the Chord parts of a score, for the progression generator.
/// </summary>
public class ProgressionWriter
{
    /// <summary>
    /// Writes the progression's chords from bar on, each lasting barsPerChord bars. As the
    /// composition wizard builds them, a chord's root goes into the first Chord part and each
    /// further tone into the next; Chord parts that a chord leaves unused rest for it. Chord parts
    /// are added when there are too few, and the score is lengthened by whole bars when it is too
    /// short. An empty progression writes nothing.
    /// </summary>
    public static void Write(Score score, ChordProgression progression, int bar, int barsPerChord, int volume,
        Func<Rgb> newColor)
    {
        if (progression.Chords.Count == 0) return;

        var chords = progression.Chords.Select(c => ChordWriter.ToKeys(c.Root, c.Distances)).ToList();
        ChordWriter.AddChordParts(score, chords.Max(c => c.Count) - score.Parts.Count(p => p.Type == PartType.Chord),
            newColor);

        // The last bar written must exist and be whole: the parts are padded to whole bars, then
        // AppendBars adds bars of the last beat.
        var lastBar = bar + chords.Count * barsPerChord - 1;
        BucketModel.CeilingPartsLengthToBarSize(score);
        while (BucketModel.BarToTick(lastBar, score) < 0)
            BucketModel.AppendBars(1, score);

        var parts = score.Parts.Where(p => p.Type == PartType.Chord).ToList();
        for (var i = 0; i < chords.Count; i++)
        {
            var start = BucketModel.BarToTick(bar + i * barsPerChord, score);
            var length = ChordWriter.GetBarEnd(score, bar + (i + 1) * barsPerChord - 1) - start;
            for (var j = 0; j < parts.Count; j++)
                ChordWriter.WriteNote(parts[j], j < chords[i].Count ? chords[i][j] : -1, volume, start, length);
        }
    }
}
