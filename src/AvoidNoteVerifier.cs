/*
 * Marks avoid notes. For each note in each part except NoScale ones, it detects the key at that
 * note's start tick. It then scans every such part over that note's span for a note one semitone
 * above it, counted only when the first note is degree 3, 5 or 7. Parts are scanned in parallel
 * into one locked set. The result is empty when checking is off or no key is detected, and null
 * after cancellation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik;

public class AvoidNoteVerifier
{
    public static async Task<AvoidNotes> ExecuteAsync(Score target, MenubarModel condition, KeyDetectionMode mode,
        CancellationTokenSource token)
    {
        return await Task.Run(async () =>
        {
            if (!condition.CheckAvoidNote) return new AvoidNotes();

            var buckets = new List<List<Note>>();
            foreach (var part in target.Parts)
                if (part.Type != PartType.NoScale)
                    buckets.Add(BucketModel.PartToBucket(part.Notes));
            if (token.IsCancellationRequested) return null;

            var locations = new HashSet<AvoidNoteLocation>();
            for (var i = 0; i < buckets.Count; i++)
            {
                if (token.IsCancellationRequested) return null;
                var length = 0;
                // j moves by whole notes. length is computed before the null check, so an empty
                // run is also skipped in one step.
                for (var j = 0; j < buckets[i].Count; j += length)
                {
                    if (token.IsCancellationRequested) return null;
                    var mayChordTone = buckets[i][j];
                    length = BucketModel.GetNoteEndPosition(buckets[i], j) - j + 1;
                    if (mayChordTone == null) continue;

                    var songKey = await KeyDetection.ExecuteAsync(target, mode, j, token);
                    // A single undetected key ends the whole check with an empty result.
                    if (songKey == null) return new AvoidNotes();
                    Parallel.For(0, buckets.Count, p =>
                    {
                        if (token.IsCancellationRequested) return;
                        var otherLength = 0;
                        for (var q = j; q < j + length; q += otherLength)
                        {
                            var mayAvoidNote = buckets[p][q];
                            otherLength = BucketModel.GetNoteEndPosition(buckets[p], q) - q + 1;
                            if (mayAvoidNote == null || !IsAvoidNote(mayChordTone, mayAvoidNote, songKey.TransposeDelta))
                                continue;

                            var start = q;
                            // The span ends where the earlier of the two notes ends. For example,
                            // j=0, length=4, q=2 and otherLength=6 give min(4, 8) - 2 + 1 = 3.
                            var thresholdLength = System.Math.Min(j + length, q + otherLength) - start + 1;
                            var location = new AvoidNoteLocation
                            {
                                Key = mayAvoidNote.Key,
                                Start = start,
                                Length = thresholdLength
                            };
                            // Parallel.For bodies share the set, so access is locked.
                            lock (locations)
                            {
                                if (!locations.Contains(location))
                                    locations.Add(location);
                            }
                        }
                    });
                    if (token.IsCancellationRequested) return null;
                }
            }

            if (token.IsCancellationRequested) return null;
            return new AvoidNotes { Locations = locations.ToList() };
        });
    }

    private static bool IsAvoidNote(Note mayChordTone, Note mayAvoidNote, int transposeToC)
    {
        // The degree of the chord tone is taken in the detected key, numbered from 1 as Degree
        // gives it (E, G and B in C major); a note one semitone above it counts as avoid.
        return Degree.GetValue(mayChordTone.Key, transposeToC) switch
        {
            3 or 5 or 7 => mayAvoidNote.Key - 1 == mayChordTone.Key,
            _ => false
        };
    }
}
