/*
 * Builds chord suggestions for the bar under the cursor from the notes already written there. It
 * counts note keys over every part except NoScale ones, folds the counts to relative keys shifted
 * by transposeToC, and takes a center note, either the given one or the most frequent. It then
 * looks up table chords that hold the center note, ranks them, takes the center note out, shifts
 * and stacks the keys, and stamps the center key. Every step after the lookup edits the same
 * candidate objects in place. RemoveCenterNote must run before TransposeToOriginalKey, because the
 * center note it removes is a transposed value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik;

public class AutoComplete
{
    public static async Task<List<CompletionCandidate>> ExecuteAsync(Score score, int cursor, int transposeToC,
        int centerNote, CancellationTokenSource token)
    {
        await Task.Delay(0);
        var absoluteHistogram = MakeHistogramAbsolute(score, cursor);
        var relativeHistogram = TransposeToC(MakeHistogramRelative(absoluteHistogram), transposeToC);
        // With -1 the center comes from the transposed histogram. If the bar is empty,
        // DetermineCenterNote returns -1, no table chord contains -1, and the result is an empty
        // list.
        var transposedCenterNote = centerNote == -1
            ? DetermineCenterNote(relativeHistogram)
            : Pitch.ToRelativeKey(centerNote + transposeToC);
        // The stored center note is kept in the original key, unlike the transposed one used for
        // the lookup. A picked one is the most frequent key of the picked pitch class, so it is
        // the note the chords were chosen around.
        var storedCenterNote = centerNote == -1
            ? DetermineCenterNote(absoluteHistogram
                .Where(p => Pitch.ToRelativeKey(p.Key + transposeToC) == transposedCenterNote).ToDictionary())
            : centerNote;
        var candidateNotes = GetCandidateNotes(relativeHistogram, transposedCenterNote);

        return AddCenterNote(
            AdjustHeight(
                TransposeToOriginalKey(
                    RemoveCenterNote(
                        SortByPriority(LookupChordsContainsCenterNote(transposedCenterNote), candidateNotes),
                        transposedCenterNote),
                    transposeToC),
                score, cursor),
            storedCenterNote);
    }

    /// <summary>
    /// Each table lists its keys with the root first. The lookup skips the first entry, so a center
    /// note is never the root of a suggested chord.
    /// </summary>
    private static readonly int[] Am = { 9, 0, 4 };
    private static readonly int[] Am7 = { 9, 0, 4, 7 };
    private static readonly int[] Bdim = { 11, 2, 5 };
    private static readonly int[] Bm7b5 = { 11, 2, 5, 9 };
    private static readonly int[] C = { 0, 4, 7 };
    private static readonly int[] C6 = { 0, 4, 7, 9 };
    private static readonly int[] CM7 = { 0, 4, 7, 11 };
    private static readonly int[] Dm = { 2, 5, 9 };
    private static readonly int[] Dm6 = { 2, 5, 9, 11 };
    private static readonly int[] Dm7 = { 2, 5, 9, 0 };
    private static readonly int[] Em = { 4, 7, 11 };
    private static readonly int[] Em7 = { 4, 7, 11, 2 };
    private static readonly int[] F = { 5, 9, 0 };
    private static readonly int[] F6 = { 5, 9, 0, 2 };
    private static readonly int[] FM7 = { 5, 9, 0, 4 };
    private static readonly int[] G = { 7, 11, 2 };
    private static readonly int[] G7 = { 7, 11, 2, 5 };

    /// <summary>
    /// Several roots share a suffix, so a shown name takes its root from the keys. The order here
    /// also settles ties after grading, since OrderByDescending is stable.
    /// </summary>
    private static readonly (string name, int[] keys)[] Chords =
    [
        ("m", Am), ("m7", Am7), ("dim", Bdim), ("m7b5", Bm7b5), ("M", C), ("6", C6),
        ("M7", CM7), ("m", Dm), ("m6", Dm6), ("m7", Dm7), ("m", Em), ("m7", Em7),
        ("M", F), ("6", F6), ("M7", FM7), ("M", G), ("7", G7)
    ];

    /// <summary>
    /// Adds one count per non-null bucket slot in the bar, so keys are weighted by how many slots
    /// they fill. Parts with fewer slots than the bar simply contribute fewer.
    /// </summary>
    private static Dictionary<int, int> MakeHistogramAbsolute(Score score, int cursor)
    {
        // Start tick of the bar holding the cursor, and the bar length from the last beat change
        // at or before the cursor, so a change at the cursor's bar start counts. LastOrDefault
        // falls back to 0, which relies on the default beat at 0 being present in Beats.
        var barStartTick = BucketModel.BarToTick(BucketModel.TickToBar(cursor, score), score);
        var barlen = score.Beats[score.Beats.Keys.LastOrDefault(t => t <= cursor)].ToBarSizeInTick();
        var histogram = new Dictionary<int, int>();

        foreach (var part in score.Parts.Where(p => p.Type != PartType.NoScale))
        {
            var notes = BucketModel.PartToBucket(part.Notes);
            for (var j = barStartTick; j < barStartTick + barlen && j < notes.Count; j++)
            {
                if (notes[j] == null) continue;
                var key = notes[j].Key;
                if (histogram.ContainsKey(key))
                {
                    histogram[key]++;
                    continue;
                }

                histogram.Add(key, 1);
            }
        }

        return histogram;
    }

    /// <summary>
    /// Sums the counts of absolute keys that share a relative key.
    /// </summary>
    private static Dictionary<int, int> MakeHistogramRelative(Dictionary<int, int> absoluteHistogram)
    {
        var relativeHistogram = new Dictionary<int, int>();
        foreach (var pair in absoluteHistogram)
        {
            if (relativeHistogram.ContainsKey(Pitch.ToRelativeKey(pair.Key)))
            {
                relativeHistogram[Pitch.ToRelativeKey(pair.Key)] += pair.Value;
                continue;
            }

            relativeHistogram.Add(Pitch.ToRelativeKey(pair.Key), pair.Value);
        }

        return relativeHistogram;
    }

    /// <summary>
    /// Add throws if two input keys map to the same shifted key, so the input keys must stay
    /// distinct after shifting.
    /// </summary>
    private static Dictionary<int, int> TransposeToC(Dictionary<int, int> histogram, int transposeToC)
    {
        var transposedHistogram = new Dictionary<int, int>();
        foreach (var pair in histogram)
            transposedHistogram.Add(Pitch.ToRelativeKey(pair.Key + transposeToC), pair.Value);
        return transposedHistogram;
    }

    /// <summary>
    /// Keys are visited in ascending order and only a strictly larger count replaces the pick, so
    /// ties go to the lowest key. For example, {2:3, 7:3, 9:1} gives 2, and an empty histogram
    /// gives -1.
    /// </summary>
    private static int DetermineCenterNote(Dictionary<int, int> histogram)
    {
        var centerNote = -1;
        var maxValue = -1;
        foreach (var pair in new SortedDictionary<int, int>(histogram))
        {
            if (pair.Value > maxValue)
            {
                maxValue = pair.Value;
                centerNote = pair.Key;
            }
        }

        return centerNote;
    }

    /// <summary>
    /// Returns the other keys heard in the bar. They serve only as a membership set for grading.
    /// </summary>
    private static List<int> GetCandidateNotes(Dictionary<int, int> histogram, int centerNote)
    {
        var candidates = new List<int>();

        foreach (var pair in histogram)
            if (pair.Key != centerNote)
                candidates.Add(pair.Key);

        return candidates;
    }

    /// <summary>
    /// Copying each key array keeps the shared tables unchanged by the later in-place edits. With
    /// center 0 the matches are Am, Am7, Dm7, F, F6 and FM7; C and its variants are left out
    /// because 0 is their root.
    /// </summary>
    private static List<CompletionCandidate> LookupChordsContainsCenterNote(int centerNote)
    {
        var candidates = new List<CompletionCandidate>();

        foreach (var chord in Chords)
        {
            if (!chord.keys.Skip(1).Contains(centerNote)) continue;
            candidates.Add(new CompletionCandidate { Name = chord.name, Keys = new List<int>(chord.keys) });
        }

        return candidates;
    }

    /// <summary>
    /// A chord's grade is how many of its keys occur among the other bar notes; the center note
    /// never scores. With candidates {4, 9}, Am (9, 0, 4) grades 2 and F (5, 9, 0) grades 1.
    /// </summary>
    private static List<CompletionCandidate> SortByPriority(List<CompletionCandidate> chordCandidates,
        List<int> noteCandidates)
    {
        var gradeResult = new List<(CompletionCandidate, int Grade)>();
        foreach (var chordCandidate in chordCandidates)
        {
            var grade = 0;
            foreach (var key in chordCandidate.Keys)
                if (noteCandidates.Contains(key))
                    grade++;
            gradeResult.Add((chordCandidate, grade));
        }

        return gradeResult.OrderByDescending(c => c.Grade).Select(c => c.Item1).ToList();
    }

    /// <summary>
    /// The center note is taken out of Keys because it is carried separately as CenterKey.
    /// PlayChord adds it back for playback.
    /// </summary>
    private static List<CompletionCandidate> RemoveCenterNote(List<CompletionCandidate> candidates, int centerNote)
    {
        foreach (var candidate in candidates) candidate.Keys.Remove(centerNote);
        return candidates;
    }

    /// <summary>
    /// Values are not folded back into a range here; AdjustHeight moves them afterwards.
    /// </summary>
    private static List<CompletionCandidate> TransposeToOriginalKey(List<CompletionCandidate> candidates,
        int transposeToC)
    {
        foreach (var candidate in candidates)
            for (var i = 0; i < candidate.Keys.Count; i++)
                candidate.Keys[i] -= transposeToC;
        return candidates;
    }

    /// <summary>
    /// Every list reaching this point holds two or three keys, because each table chord has three
    /// or four and exactly one was removed, so Max() never sees an empty list.
    /// </summary>
    private static List<CompletionCandidate> AdjustHeight(List<CompletionCandidate> candidates, Score score, int cursor)
    {
        var barStartTick = BucketModel.BarToTick(BucketModel.TickToBar(cursor, score), score);
        var barlen = score.Beats[score.Beats.Keys.LastOrDefault(t => t <= cursor)].ToBarSizeInTick();
        // The lowest key in the bar, starting from 108 when the bar is empty.
        var lowestNote = 108;
        foreach (var part in score.Parts.Where(p => p.Type != PartType.NoScale))
        {
            var notes = BucketModel.PartToBucket(part.Notes);
            for (var j = barStartTick; j < barStartTick + barlen && j < notes.Count; j++)
            {
                if (notes[j] == null) continue;
                lowestNote = System.Math.Min(lowestNote, notes[j].Key);
            }
        }

        foreach (var candidate in candidates)
            for (var i = 1; i < candidate.Keys.Count; i++)
            {
                // Raises each key until it is not below the one before. Keys[0], the root,
                // therefore stays the lowest, which ListItem relies on for the name.
                while (candidate.Keys[i] < candidate.Keys[i - 1])
                    candidate.Keys[i] = Pitch.ToUpperOctave(candidate.Keys[i]);
            }

        // Raises the whole chord together, keeping its spacing, until one more raise of its top
        // key would reach lowestNote. The chord thus ends just below the bar's lowest key.
        foreach (var candidate in candidates)
            while (Pitch.ToUpperOctave(candidate.Keys.Max()) < lowestNote)
                for (var i = 0; i < candidate.Keys.Count; i++)
                    candidate.Keys[i] = Pitch.ToUpperOctave(candidate.Keys[i]);

        return candidates;
    }

    /// <summary>
    /// The center key is in the original key, not the transposed one.
    /// </summary>
    private static List<CompletionCandidate> AddCenterNote(List<CompletionCandidate> candidates, int centerNote)
    {
        foreach (var candidate in candidates)
            candidate.CenterKey = centerNote;
        return candidates;
    }
}
