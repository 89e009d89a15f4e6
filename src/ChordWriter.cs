using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrivik;

/// <summary>
/// Writes chords into the parts of a score: the keys of a chord, the Chord parts that hold its
/// tones, and a tone over a span of ticks. The chord search, the progression generator and the
/// autocomplete window write through it.
/// </summary>
public class ChordWriter
{
    /// <summary>
    /// Stacks cumulative distances on the root. Root 60 with distances 4 and 3 gives 60, 64 and 67.
    /// </summary>
    public static List<int> ToKeys(int root, IEnumerable<int> distances)
    {
        var keys = new List<int> { root };
        foreach (var distance in distances)
            keys.Add(keys.Last() + distance);
        return keys;
    }

    /// <summary>
    /// Adds count empty Chord parts cloned from the first Melody part, or from the first part if
    /// there is none, each coloured by newColor, and pads them to the longest part so they can be
    /// written into. Nothing is added when count is 0 or less.
    /// </summary>
    public static void AddChordParts(Score score, int count, Func<Rgb> newColor)
    {
        if (count <= 0) return;

        var template = (score.Parts.FirstOrDefault(p => p.Type == PartType.Melody) ?? score.Parts.First()).Clone();
        template.Type = PartType.Chord;
        template.Mute = false;
        template.Notes.Clear();
        template.Name = Resources.Get("NewPart");
        template.Panpot = 64;
        template.Invisible = false;
        for (var i = 0; i < count; i++)
        {
            var newPart = template.Clone();
            newPart.SetID();
            newPart.Color = newColor();
            score.Parts.Add(newPart);
        }

        BucketModel.CeilingPartsLengthToLongest(score);
    }

    /// <summary>
    /// Overwrites the ticks start to start + length - 1 of the part with one note of the key, or
    /// with a rest when key is -1. The part must reach the end of the span.
    /// </summary>
    public static void WriteNote(Part part, int key, int volume, int start, int length)
    {
        // A rest is a null slot in the bucket.
        Note note = key < 0 ? null! : new Note { IsRest = false, Key = key, Length = 1, Volume = volume };
        var bucket = BucketModel.PartToBucket(part.Notes);
        for (var j = start; j < start + length; j++)
            bucket[j] = note;
        part.Notes = BucketModel.BucketToPart(bucket);
    }

    /// <summary>
    /// The tick after the bar, which is sized by the beat in force at its start.
    /// </summary>
    public static int GetBarEnd(Score score, int bar)
    {
        var start = BucketModel.BarToTick(bar, score);
        return start + score.Beats.Last(b => b.Key <= start).Value.ToBarSizeInTick();
    }
}
