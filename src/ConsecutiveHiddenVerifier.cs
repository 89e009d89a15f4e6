/*
 * Checks the parts of a score for parallel octaves and fifths between any two voices, and for
 * hidden octaves and fifths between the outer voices. Each check is switched on by its own flag in
 * the menu model. ExecuteAsync turns each part that has a scale into a bucket, a list of notes
 * indexed by position. It then runs the two parallel checks at the same time and passes their
 * results to the two hidden checks, which run together after them. Every check walks adjacent
 * positions i and i + 1 along the first bucket and reports the arriving notes as locations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik
{
    public class ConsecutiveHiddenVerifier
    {
        /// <summary>
        /// A disabled check yields an empty result. The whole tuple becomes four nulls when the
        /// token is cancelled before, between or after the two stages.
        /// </summary>
        public static async Task<(ConsecutiveHiddenNotes Consecutive8, ConsecutiveHiddenNotes Consecutive5, ConsecutiveHiddenNotes Hidden8, ConsecutiveHiddenNotes Hidden5)> ExecuteAsync(Score target, MenubarModel mode, CancellationTokenSource token)
        {
            return await Task.Run(async () =>
            {
                var buckets = new List<(List<Note> bucket, int column)>();
                // The column counter only advances for parts that are added, so each bucket's
                // column equals its index in the list. The checks rely on this when they index
                // buckets by a note's stored column.
                int column = 0;
                foreach (var m in target.Parts)
                {
                    if (m.Type != PartType.NoScale)
                        buckets.Add((BucketModel.PartToBucket(m.Notes), column++));
                }

                if (token.IsCancellationRequested)
                    return (null!, null!, null!, null!);
                // With no part that has a scale there is no voice to compare, and the checks below
                // step along the first bucket.
                if (buckets.Count == 0)
                    return (new ConsecutiveHiddenNotes(), new ConsecutiveHiddenNotes(), new ConsecutiveHiddenNotes(), new ConsecutiveHiddenNotes());
                var taskConsecutive8 = VerifyConsecutive8Async(buckets, mode, token);
                var taskConsecutive5 = VerifyConsecutive5Async(buckets, mode, token);
                await Task.WhenAll(taskConsecutive8, taskConsecutive5);

                if (token.IsCancellationRequested)
                    return (null!, null!, null!, null!);
                // The hidden checks need the finished parallel results so they can leave out
                // locations already reported there, so this second stage waits for the first.
                var taskHidden8 = VerifyHidden8Async(buckets, mode, taskConsecutive8.Result, token);
                var taskHidden5 = VerifyHidden5Async(buckets, mode, taskConsecutive5.Result, token);
                await Task.WhenAll(taskHidden8, taskHidden5);

                if (token.IsCancellationRequested)
                    return (null!, null!, null!, null!);
                return (taskConsecutive8.Result, taskConsecutive5.Result, taskHidden8.Result, taskHidden5.Result);
            });
        }

        /// <summary>
        /// Flags two parts whose notes at i are distinct keys that match once moved into octave 4,
        /// and whose notes at i + 1 match the same way. The arriving pair is reported.
        /// </summary>
        private static async Task<ConsecutiveHiddenNotes> VerifyConsecutive8Async(List<(List<Note> bucket, int column)> buckets, MenubarModel mode, CancellationTokenSource token)
        {
            return await Task.Run(() =>
            {
                var result = new ConsecutiveHiddenNotes();
                if (!mode.CheckConsecutive8)
                    return result;

                // Stops one short of the end because each step also reads position i + 1; with one
                // position or fewer the loop does not run.
                for (int i = 0; i < buckets.First().bucket.Count - 1; i++)
                {
                    if (token.IsCancellationRequested)
                        return null!;
                    // Only parts with a note at i are gathered, each tagged with its bucket
                    // column; silent parts take no part in any pair.
                    var column = new List<(Note note, int bucketIndex)>();
                    foreach (var m in buckets)
                    {
                        if (m.bucket[i] is not null)
                            column.Add((m.bucket[i], m.column));
                    }

                    // Every two-note combination of the sounding parts is tested; identical keys
                    // are a unison, not an octave, and are skipped.
                    var joinsCurrent = MathUtil.Combination(column, 2).Select(x => x.ToArray()).ToList();
                    foreach (var m in joinsCurrent)
                    {
                        if (m[0].note.Key == m[1].note.Key)
                            continue;
                        int small = Pitch.ToKeyInOctave4(m[0].note.Key);
                        int large = Pitch.ToKeyInOctave4(m[1].note.Key);

                        // column2 is rebuilt for each pair and holds the notes sounding at i + 1
                        // with their part columns.
                        var column2 = new List<(Note note, int bucketIndex)>();
                        foreach (var m2 in buckets)
                        {
                            if (m2.bucket[i + 1] is not null)
                                column2.Add((m2.bucket[i + 1], m2.column));
                        }
                        // A pair is dropped when either of its notes keeps the same key in the
                        // same part at i + 1, since that voice does not move.
                        if (small != large || IsSuspending(m[0], column2) || IsSuspending(m[1], column2))
                            continue;
                        foreach (var m2 in MathUtil.Combination(column2, 2).Select(x => x.ToArray()))
                        {
                            if (token.IsCancellationRequested)
                                return null!;
                            if (m2[0].note.Key == m2[1].note.Key)
                                continue;
                            int small2 = Pitch.ToKeyInOctave4(m2[0].note.Key);
                            int large2 = Pitch.ToKeyInOctave4(m2[1].note.Key);
                            if (small2 != large2)
                                continue;
                            // Only a pair at i + 1 formed by the same two parts, in either order,
                            // counts as parallel motion.
                            if ((m[0].bucketIndex == m2[0].bucketIndex && m[1].bucketIndex == m2[1].bucketIndex) || (m[0].bucketIndex == m2[1].bucketIndex && m[1].bucketIndex == m2[0].bucketIndex))
                            {
                                // Each length runs from the start position to the end position
                                // returned by GetNoteEndPosition, inclusive, so a note starting at
                                // 4 and ending at 6 gets length 3.
                                result.Locations.Add(new ConsecutiveHiddenLocation()
                                {
                                    Key1 = m2[0].note.Key,
                                    Key2 = m2[1].note.Key,
                                    Start1 = i + 1,
                                    Start2 = i + 1,
                                    Length1 = BucketModel.GetNoteEndPosition(buckets[m2[0].bucketIndex].bucket, i + 1) - (i + 1) + 1,
                                    Length2 = BucketModel.GetNoteEndPosition(buckets[m2[1].bucketIndex].bucket, i + 1) - (i + 1) + 1,
                                });
                            }
                        }
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Walks the same way as the octave check, but a pair qualifies when its two keys, brought
        /// within one octave step of each other, lie 7 apart.
        /// </summary>
        private static async Task<ConsecutiveHiddenNotes> VerifyConsecutive5Async(List<(List<Note> bucket, int column)> buckets, MenubarModel mode, CancellationTokenSource token)
        {
            return await Task.Run(() =>
            {
                var result = new ConsecutiveHiddenNotes();
                if (!mode.CheckConsecutive5)
                    return result;

                for (int i = 0; i < buckets.First().bucket.Count - 1; i++)
                {
                    if (token.IsCancellationRequested)
                        return null!;
                    var column = new List<(Note note, int bucketIndex)>();
                    foreach (var m in buckets)
                    {
                        if (m.bucket[i] is not null)
                            column.Add((m.bucket[i], m.column));
                    }

                    var joinsCurrent = MathUtil.Combination(column, 2).Select(x => x.ToArray()).ToList();
                    foreach (var m in joinsCurrent)
                    {
                        if (m[0].note.Key == m[1].note.Key)
                            continue;
                        int small = m[0].note.Key;
                        int large = m[1].note.Key;
                        // When small is above large, it is stepped down with Pitch.ToLowerOctave
                        // until it is no longer above, then one step back up, so it ends above
                        // large and within one octave step. The other branch mirrors this from
                        // below. An exact octave ends a full step away instead of at 0.
                        if (small > large)
                        {
                            while (small > large)
                                small = Pitch.ToLowerOctave(small);
                            small = Pitch.ToUpperOctave(small);
                        }
                        else if (small < large)
                        {
                            while (small < large)
                                small = Pitch.ToUpperOctave(small);
                            small = Pitch.ToLowerOctave(small);
                        }

                        var column2 = new List<(Note note, int bucketIndex)>();
                        foreach (var m2 in buckets)
                        {
                            if (m2.bucket[i + 1] is not null)
                                column2.Add((m2.bucket[i + 1], m2.column));
                        }
                        // Apart from the distance test, the pair is dropped when either note keeps
                        // the same key in its part at i + 1.
                        if (Math.Max(small, large) - Math.Min(small, large) != 7 || IsSuspending(m[0], column2) || IsSuspending(m[1], column2))
                            continue;
                        foreach (var m2 in MathUtil.Combination(column2, 2).Select(x => x.ToArray()))
                        {
                            if (token.IsCancellationRequested)
                                return null!;
                            if (m2[0].note.Key == m2[1].note.Key)
                                continue;
                            int small2 = m2[0].note.Key;
                            int large2 = m2[1].note.Key;
                            if (small2 > large2)
                            {
                                while (small2 > large2)
                                    small2 = Pitch.ToLowerOctave(small2);
                                small2 = Pitch.ToUpperOctave(small2);
                            }
                            else if (small2 < large2)
                            {
                                while (small2 < large2)
                                    small2 = Pitch.ToUpperOctave(small2);
                                small2 = Pitch.ToLowerOctave(small2);
                            }
                            if (Math.Max(small2, large2) - Math.Min(small2, large2) != 7)
                                continue;
                            if ((m[0].bucketIndex == m2[0].bucketIndex && m[1].bucketIndex == m2[1].bucketIndex) || (m[0].bucketIndex == m2[1].bucketIndex && m[1].bucketIndex == m2[0].bucketIndex))
                            {
                                result.Locations.Add(new ConsecutiveHiddenLocation()
                                {
                                    Key1 = m2[0].note.Key,
                                    Key2 = m2[1].note.Key,
                                    Start1 = i + 1,
                                    Start2 = i + 1,
                                    Length1 = BucketModel.GetNoteEndPosition(buckets[m2[0].bucketIndex].bucket, i + 1) - (i + 1) + 1,
                                    Length2 = BucketModel.GetNoteEndPosition(buckets[m2[1].bucketIndex].bucket, i + 1) - (i + 1) + 1,
                                });
                            }
                        }
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Returns true when the part of key has a note at the next position and the first such
        /// note has the same key, meaning that voice repeats or holds its pitch. It returns false
        /// when that part is silent there.
        /// </summary>
        private static bool IsSuspending((Note note, int bucketIndex) key, List<(Note note, int bucketIndex)> column)
        {
            var target = column.Where(c => c.bucketIndex == key.bucketIndex);
            if (target.Any() && target.First().note.Key == key.note.Key)
                return true;
            return false;
        }

        /// <summary>
        /// Compares only the outer voices: the highest and lowest notes at i and at i + 1. A hidden
        /// octave is reported when the top voice leaps by at least 3, both voices move the same
        /// way, and the arriving notes match once moved into octave 4.
        /// </summary>
        private static async Task<ConsecutiveHiddenNotes> VerifyHidden8Async(List<(List<Note> bucket, int column)> buckets, MenubarModel mode, ConsecutiveHiddenNotes consecutiveResult, CancellationTokenSource token)
        {
            return await Task.Run(() =>
            {
                var result = new ConsecutiveHiddenNotes();
                if (!mode.CheckHidden8)
                    return result;

                for (int i = 0; i < buckets.First().bucket.Count - 1; i++)
                {
                    if (token.IsCancellationRequested)
                        return null!;
                    var (sopranoCurrent, sopranoCurrentBucket) = GetSoprano(buckets, i);
                    var (bassCurrent, bassCurrentBucket) = GetBass(buckets, i);
                    var (sopranoAfter, sopranoAfterBucket) = GetSoprano(buckets, i + 1);
                    var (bassAfter, bassAfterBucket) = GetBass(buckets, i + 1);
                    // All four outer notes must exist, so a position where nothing sounds on
                    // either side is skipped.
                    if (sopranoCurrent is not null && bassCurrent is not null && sopranoAfter is not null && bassAfter is not null)
                    {
                        // The do-while(false) block lets each failed condition leave with break,
                        // skipping the remaining tests and the add.
                        do
                        {
                            // Equal top and bottom keys mean the outer voices coincide, for
                            // instance when a single note sounds, so there is no interval to
                            // judge.
                            if (sopranoCurrent.Key == bassCurrent.Key)
                                break;
                            if (sopranoAfter.Key == bassAfter.Key)
                                break;
                            if (!IsJumping(sopranoCurrent.Key, sopranoAfter.Key, 3))
                                break;
                            // Both outer voices must move up together or down together; a voice
                            // that stays on its key fails both directions.
                            if (!(IsRising(sopranoCurrent.Key, sopranoAfter.Key) && IsRising(bassCurrent.Key, bassAfter.Key) || IsDowning(sopranoCurrent.Key, sopranoAfter.Key) && IsDowning(bassCurrent.Key, bassAfter.Key)))
                                break;
                            if (Pitch.ToKeyInOctave4(sopranoAfter.Key) != Pitch.ToKeyInOctave4(bassAfter.Key))
                                break;
                            var location = new ConsecutiveHiddenLocation { Key1 = sopranoAfter.Key, Key2 = bassAfter.Key, Start1 = i + 1, Start2 = i + 1, Length1 = BucketModel.GetNoteEndPosition(buckets[sopranoAfterBucket].bucket, i + 1) - (i + 1) + 1, Length2 = BucketModel.GetNoteEndPosition(buckets[bassAfterBucket].bucket, i + 1) - (i + 1) + 1 };
                            // A location that the parallel octave result already contains is not
                            // reported again as hidden.
                            if (consecutiveResult.Locations.Contains(location))
                                break;
                            result.Locations.Add(location);
                        } while (false);
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Uses the same outer-voice test as the hidden octave check, but the arriving interval
        /// must be a fifth, measured by the octave reduction below.
        /// </summary>
        private static async Task<ConsecutiveHiddenNotes> VerifyHidden5Async(List<(List<Note> bucket, int column)> buckets, MenubarModel mode, ConsecutiveHiddenNotes consecutiveResult, CancellationTokenSource token)
        {
            return await Task.Run(() =>
            {
                var result = new ConsecutiveHiddenNotes();
                if (!mode.CheckHidden5)
                    return result;

                for (int i = 0; i < buckets.First().bucket.Count - 1; i++)
                {
                    if (token.IsCancellationRequested)
                        return null!;
                    var (sopranoCurrent, sopranoCurrentBucket) = GetSoprano(buckets, i);
                    var (bassCurrent, bassCurrentBucket) = GetBass(buckets, i);
                    var (sopranoAfter, sopranoAfterBucket) = GetSoprano(buckets, i + 1);
                    var (bassAfter, bassAfterBucket) = GetBass(buckets, i + 1);
                    if (sopranoCurrent is not null && bassCurrent is not null && sopranoAfter is not null && bassAfter is not null)
                    {
                        do
                        {
                            if (sopranoCurrent.Key == bassCurrent.Key)
                                break;
                            if (sopranoAfter.Key == bassAfter.Key)
                                break;
                            if (!IsJumping(sopranoCurrent.Key, sopranoAfter.Key, 3))
                                break;
                            if (!(IsRising(sopranoCurrent.Key, sopranoAfter.Key) && IsRising(bassCurrent.Key, bassAfter.Key) || IsDowning(sopranoCurrent.Key, sopranoAfter.Key) && IsDowning(bassCurrent.Key, bassAfter.Key)))
                                break;
                            var key1 = sopranoAfter.Key;
                            var key2 = bassAfter.Key;
                            // The top key is the highest and equal keys were excluded, so key1
                            // starts above key2. It is stepped down until no longer above, then
                            // back up once, leaving it just above key2 and within one octave step,
                            // where a distance of exactly 7 is required.
                            while (key1 > key2)
                                key1 = Pitch.ToLowerOctave(key1);
                            key1 = Pitch.ToUpperOctave(key1);
                            if (key1 - key2 != 7)
                                break;
                            var location = new ConsecutiveHiddenLocation { Key1 = sopranoAfter.Key, Key2 = bassAfter.Key, Start1 = i + 1, Start2 = i + 1, Length1 = BucketModel.GetNoteEndPosition(buckets[sopranoAfterBucket].bucket, i + 1) - (i + 1) + 1, Length2 = BucketModel.GetNoteEndPosition(buckets[bassAfterBucket].bucket, i + 1) - (i + 1) + 1 };
                            if (consecutiveResult.Locations.Contains(location))
                                break;
                            result.Locations.Add(location);
                        } while (false);
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Picks the note with the highest key at cursor and the index of its bucket. Ties keep the
        /// earlier bucket because the test is strict. It returns (null, -1) when no bucket has a
        /// note there, and max starting at -1 means only keys of 0 or more are counted.
        /// </summary>
        private static (Note? note, int bucketIndex) GetSoprano(List<(List<Note> bucket, int column)> buckets, int cursor)
        {
            Note? result = null;
            int tmpBucketIndex = -1;
            int max = -1;
            for (int i = 0; i < buckets.Count; i++)
            {
                if (buckets[i].bucket[cursor] is not null && buckets[i].bucket[cursor].Key > max)
                {
                    result = buckets[i].bucket[cursor];
                    tmpBucketIndex = i;
                    max = result.Key;
                }
            }

            return (result, tmpBucketIndex);
        }

        /// <summary>
        /// Mirrors GetSoprano for the lowest key; starting from int.MaxValue lets any present note
        /// qualify, and ties again keep the earlier bucket.
        /// </summary>
        private static (Note? note, int bucketIndex) GetBass(List<(List<Note> bucket, int column)> buckets, int cursor)
        {
            Note? result = null;
            int tmpBucketIndex = -1;
            int min = int.MaxValue;
            for (int i = 0; i < buckets.Count; i++)
            {
                if (buckets[i].bucket[cursor] is not null && buckets[i].bucket[cursor].Key < min)
                {
                    result = buckets[i].bucket[cursor];
                    tmpBucketIndex = i;
                    min = result.Key;
                }
            }

            return (result, tmpBucketIndex);
        }

        /// <summary>
        /// Distance ignores direction: 60 to 63 and 63 to 60 both give 3, meeting a minimum of 3.
        /// </summary>
        private static bool IsJumping(int previous, int next, int minDistance)
        {
            return Math.Max(previous, next) - Math.Min(previous, next) >= minDistance;
        }

        private static bool IsRising(int previous, int next)
        {
            return next > previous;
        }

        /// <summary>
        /// Equal keys are neither rising nor falling, so repeated notes fail the direction test in
        /// the hidden checks.
        /// </summary>
        private static bool IsDowning(int previous, int next)
        {
            return next < previous;
        }
    }
}
