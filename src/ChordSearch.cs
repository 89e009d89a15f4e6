using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrivik;

/// <summary>
/// Finds the chords of the chord dictionary that fit the notes at a position of the score under a
/// SearchCondition, and writes a chosen one into the score. As in ChordDetector, a chord's
/// distances stack from its lowest tone, and the lowest tone names it.
/// </summary>
public class ChordSearch
{
    /// <summary>
    /// The search window's search: the target notes are the notes sounding at position, and
    /// FitsToTop and FitsToBottom take the highest and the lowest of them.
    /// </summary>
    public static List<ChordWithKey> Find(Score score, int position, SearchCondition condition,
        ChordSettingModel setting, int transposeToC)
    {
        var keys = GetTargetNotes(score, position, condition).Select(n => n.Note.Key).ToList();
        int? top = condition.FitsToTop && keys.Count > 0 ? keys.Max() : null;
        int? bottom = condition.FitsToBottom && keys.Count > 0 ? keys.Min() : null;
        return Find(keys, top, bottom, condition, setting, transposeToC);
    }

    /// <summary>
    /// The top/bottom window's search: the target note is the chord's highest tone with forTop,
    /// its lowest without, whatever FitsToTop and FitsToBottom say. The notes sounding where the
    /// target note starts are the target notes of FitsToAll.
    /// </summary>
    public static List<ChordWithKey> Find(Score score, Location target, bool forTop, SearchCondition condition,
        ChordSettingModel setting, int transposeToC)
    {
        var key = score.Parts[target.Part].Notes[target.Index].Key;
        var keys = GetTargetNotes(score, GetStart(score, target), condition).Select(n => n.Note.Key).ToList();
        return Find(keys, forTop ? key : null, forTop ? null : key, condition, setting, transposeToC);
    }

    /// <summary>
    /// Tries every chord of the dictionary, with its inversions and omissions, on each of the 12
    /// pitch classes as its lowest tone. The chord is placed with its lowest tone on bottom, or its
    /// highest on top, or else at or just under the lowest target note (in octave 4 when no note
    /// sounds); a chord that the placement moves off that pitch class or out of 0..107 is skipped.
    /// </summary>
    private static List<ChordWithKey> Find(List<int> keys, int? top, int? bottom, SearchCondition condition,
        ChordSettingModel setting, int transposeToC)
    {
        var result = new List<ChordWithKey>();
        foreach (var exploded in setting.Chords)
        {
            foreach (var chord in new[] { exploded.Base }.Concat(exploded.Inversions).Concat(exploded.Omissions))
            {
                if (chord.Distances.Count + 1 != condition.NumNotes) continue;
                if (condition.FavoriteOnly && !chord.IsFavorite) continue;

                var height = ChordWriter.ToKeys(0, chord.Distances).Max();
                for (var root = 0; root < Pitch.NumKeysInOctave; root++)
                {
                    var bass = bottom ?? top - height ??
                        (keys.Count == 0 ? Pitch.ToAbsoluteKey(4, root) : keys.Min() - Pitch.ToRelativeKey(keys.Min() - root));
                    if (Pitch.ToRelativeKey(bass) != root) continue;

                    var tones = ChordWriter.ToKeys(bass, chord.Distances);
                    if (tones.Any(k => k < 0 || k >= Pitch.NumKeys)) continue;
                    // With a bottom target placing the chord, the top target is matched by pitch
                    // class.
                    if (top != null && Pitch.ToRelativeKey(tones.Max()) != Pitch.ToRelativeKey(top.Value)) continue;
                    if (condition.FitsToAll &&
                        keys.Any(k => tones.All(t => Pitch.ToRelativeKey(t) != Pitch.ToRelativeKey(k)))) continue;
                    if (condition.DiatonicOnly && tones.Any(k => Pitch.IsSharp(k + transposeToC))) continue;
                    if (condition.Function != ChordFunction.Non &&
                        ChordFunctionDetector.GetValue(bass, transposeToC) != condition.Function) continue;

                    result.Add(new ChordWithKey(chord) { Keys = tones });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The span a chord found by the search window is written over: from position to the first
    /// end of a target note, or to the end of position's bar when no note sounds there (empty past
    /// the end of the score).
    /// </summary>
    public static (int Start, int Length) GetSpan(Score score, int position, SearchCondition condition)
    {
        var ends = GetTargetNotes(score, position, condition)
            .Select(n => GetStart(score, n.Location) + n.Note.Length).ToList();
        if (ends.Count > 0) return (position, ends.Min() - position);

        var bar = BucketModel.TickToBar(position, score);
        return (position, bar < 0 ? 0 : ChordWriter.GetBarEnd(score, bar) - position);
    }

    /// <summary>
    /// The span a chord found by the top/bottom window is written over: the target note's.
    /// </summary>
    public static (int Start, int Length) GetSpan(Score score, Location target)
        => (GetStart(score, target), score.Parts[target.Part].Notes[target.Index].Length);

    /// <summary>
    /// Writes the chord's tones whose pitch class does not sound at start into the non-Melody parts
    /// that are silent over the span, the highest tone into the first, adding Chord parts when too
    /// few are silent. An empty span writes nothing.
    /// </summary>
    public static void Insert(Score score, ChordWithKey chord, int start, int length, int volume, Func<Rgb> newColor)
    {
        if (length <= 0) return;

        var sounding = GetSoundingNotes(score, start).Select(n => Pitch.ToRelativeKey(n.Note.Key)).ToList();
        var tones = chord.Keys.Where(k => !sounding.Contains(Pitch.ToRelativeKey(k))).OrderDescending().ToList();

        ChordWriter.AddChordParts(score, tones.Count - GetSilentParts(score, start, length).Count, newColor);
        var parts = GetSilentParts(score, start, length);
        for (var i = 0; i < tones.Count; i++)
            ChordWriter.WriteNote(parts[i], tones[i], volume, start, length);
    }

    private static List<Part> GetSilentParts(Score score, int start, int length)
        => score.Parts.Where(p => p.Type != PartType.Melody &&
            BucketModel.PartToBucket(p.Notes).Skip(start).Take(length).All(n => n == null)).ToList();

    /// <summary>
    /// The notes sounding at position, or with TargetNoteStartFromCursor only those that start
    /// there.
    /// </summary>
    private static List<NoteAndLocation> GetTargetNotes(Score score, int position, SearchCondition condition)
        => GetSoundingNotes(score, position)
            .Where(n => !condition.TargetNoteStartFromCursor || GetStart(score, n.Location) == position).ToList();

    /// <summary>
    /// As in chord detection, notes of NoScale parts are left out.
    /// </summary>
    private static List<NoteAndLocation> GetSoundingNotes(Score score, int position)
        => BucketModel.GetNotesOn(score, position).Where(n => score.Parts[n.Location.Part].Type != PartType.NoScale)
            .ToList();

    /// <summary>
    /// A note starts at the sum of the lengths of the notes before it in its part.
    /// </summary>
    private static int GetStart(Score score, Location location)
        => score.Parts[location.Part].Notes.Take(location.Index).Sum(n => n.Length);
}
