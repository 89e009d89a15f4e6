/*
 * Converts between MML text and a per-tick note layout, in both directions. Writing turns a Part
 * into a BucketModel bucket, with one entry per tick and null for silence. It walks that bucket
 * run by run, and NoteToMml turns each run's tick count into tied lengths through TickToNoteLength
 * and OptimizeNoteLength; MmlOptimizer can then compact the result. Reading trims and classifies
 * the text in Parse, consumes it command by command in ParsePart to fill buckets tick by tick, and
 * hands each bucket to BucketModel.BucketToPart. Both directions use the scale set by
 * LengthToTicks, where MML length n lasts 384/n ticks, and both start each part at octave 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    /// <summary>
    /// Holds only static members and no fields, so nothing persists between calls. Octave, default
    /// length, volume and tempo state travel through ref parameters instead.
    /// </summary>
    public class Mml
    {
        /// <summary>
        /// Measures how long the optimized MML text for one part would be, by running the real
        /// writer with octave 4 and optimize on. Any exception becomes -1, so a negative result
        /// means the part cannot be written. One such exception is the FormatException that
        /// NoteToMml throws for a run shorter than 6 ticks.
        /// </summary>
        public static int CountLength(Part part, SortedDictionary<int, int> tempos)
        {
            try
            {
                var currentOctave = 4;
                // The ref octave is required by the private overload and is discarded afterwards;
                // only the string length is returned.
                return ToMml(part, tempos, ref currentOctave, true).Length;
            }
            catch
            {
                // The catch takes every exception type, so callers cannot tell from -1 which step
                // failed.
                return -1;
            }
        }

        /// <summary>
        /// Builds a complete "MML@" string with one comma-separated segment per part, in list
        /// order, followed by ";". temposPerPart is read at the same index as parts, so it must
        /// have at least as many entries. A null part leaves an empty segment but keeps its comma,
        /// so later parts stay in their positions. Example: parts [A, null, B] give "MML@a,,b;",
        /// and an empty list gives "MML@;".
        /// </summary>
        public static string ToMml(List<Part> parts, List<SortedDictionary<int, int>> temposPerPart, bool optimize = false)
        {
            var mml = "MML@";

            for (var i = 0; i < parts.Count; i++)
            {
                // The octave is reset for each part because ParseMml starts every comma segment at
                // octave 4. The relative '<' and '>' emitted by NoteToMml only read back correctly
                // from that same starting point.
                var currentOctave = 4;

                if (parts[i] != null)
                {
                    mml += ToMml(parts[i], temposPerPart[i], ref currentOctave, optimize);
                }

                // The comma is appended even for null parts, which keeps segment positions aligned
                // with part indexes when the text is parsed back.
                mml += ",";
            }

            // Every loop pass adds one comma, so this removes only the final separator. The check
            // fails only when parts is empty.
            if (mml.EndsWith(","))
            {
                mml = mml.Remove(mml.Length - 1);
            }
            mml += ";";

            return mml;
        }

        /// <summary>
        /// Writes a single part with the "MMLEVENT@" prefix. The tempo map is empty, so no "t"
        /// commands appear, and no closing ";" is added. Parse recognises this prefix and returns
        /// null tempos for it.
        /// </summary>
        public static string ToMmlEvent(Part part, bool optimize = false)
        {
            var currentOctave = 4;
            return "MMLEVENT@" + ToMml(part, new SortedDictionary<int, int>(), ref currentOctave, optimize);
        }

        /// <summary>
        /// Emits one part run by run. A run is a note or rest from tick i through
        /// BucketModel.GetNoteEndPosition(bucket, i), and after writing it the loop jumps to the
        /// tick past its end. A tempo change is written as "t" plus its value, just before the run
        /// that starts on its tick. Rests are cut at any tempo tick inside them, so the change
        /// lands on its own tick. currentOctave carries from run to run, so octave moves stay
        /// relative to the previous note.
        /// </summary>
        private static string ToMml(Part part, SortedDictionary<int, int> tempos, ref int currentOctave, bool optimize)
        {
            var result = "";
            var bucket = BucketModel.PartToBucket(part.Notes);

            // When the bucket ends in silence, the trailing rest is dropped. It is kept up to the
            // last tempo change, though, so that tempo still gets written: end goes one past the
            // change's tick, but not past the bucket.
            var end = bucket.Count - 1;
            if (bucket.Count > 0)
            {
                if (bucket.Last() == null)
                {
                    end = BucketModel.GetNoteStartPosition(bucket, bucket.Count - 1);
                }
            }
            // Worked example: suppose BucketModel reports a final rest over ticks 80–99 in a
            // 100-tick bucket, and there is a tempo change at tick 90. Then end becomes
            // max(min(91, 100), 80) = 91 instead of 80. The rest starting at 80 is visited and
            // written as ticks 80–89, then the tempo, then ticks 90–99.
            foreach (var pair in tempos)
            {
                end = Math.Max(Math.Min(pair.Key + 1, bucket.Count), end);
            }

            for (var i = 0; i < end;)
            {
                if (bucket[i] != null)
                {
                    // Tempo is only checked at the tick where a note starts; ticks in the middle
                    // of a note are skipped by the jump below.
                    if (tempos.ContainsKey(i))
                    {
                        result += String.Concat("t", tempos[i].ToString());
                    }
                    result += NoteToMml(bucket, i, BucketModel.GetNoteEndPosition(bucket, i), ref currentOctave);
                }
                else
                {
                    // Collects the tempo ticks strictly after the rest's first tick and up to its
                    // last tick. These come out in ascending order because SortedDictionary keys
                    // are ordered, and the splitting below depends on that order.
                    var restEndPosition = BucketModel.GetNoteEndPosition(bucket, i);
                    List<int> remainedTempoChangeTimings = tempos.Keys
                        .Where(t => i < t && t <= restEndPosition)
                        .ToList();
                    if (remainedTempoChangeTimings.Count == 0)
                    {
                        // A change on the rest's own first tick is written before the rest. This
                        // matches the note branch.
                        if (tempos.ContainsKey(i))
                        {
                            result += String.Concat("t", tempos[i].ToString());
                        }
                        // No change falls inside the rest, so it is written as one span.
                        result += NoteToMml(bucket, i, restEndPosition, ref currentOctave);
                    }
                    else
                    {
                        if (tempos.ContainsKey(i))
                        {
                            result += String.Concat("t", tempos[i].ToString());
                        }
                        // The first piece ends just before the first inner change. Example: a rest
                        // over 0–191 with changes at 96 and 144 is written as three rests, over
                        // 0–95, 96–143 and 144–191, with a tempo command in front of the second
                        // and the third.
                        result += NoteToMml(bucket, i, remainedTempoChangeTimings[0] - 1, ref currentOctave);
                        // Each pass writes the tempo at the head tick and then a rest up to the
                        // tick before the next change. The last change's rest runs to the rest's
                        // end. The head is then removed, so the loop runs once per inner change.
                        while (remainedTempoChangeTimings.Count > 0)
                        {
                            if (remainedTempoChangeTimings.Count == 1)
                            {
                                result += String.Concat("t", tempos[remainedTempoChangeTimings[0]].ToString());
                                result += NoteToMml(bucket, remainedTempoChangeTimings[0], restEndPosition, ref currentOctave);
                                remainedTempoChangeTimings.RemoveAt(0);
                            }
                            else
                            {
                                result += String.Concat("t", tempos[remainedTempoChangeTimings[0]].ToString());
                                result += NoteToMml(bucket, remainedTempoChangeTimings[0], remainedTempoChangeTimings[1] - 1, ref currentOctave);
                                remainedTempoChangeTimings.RemoveAt(0);
                            }
                        }
                    }
                }
                // Advances from the run start i rather than from the split pieces, so a split rest
                // is passed over once as a whole.
                i = BucketModel.GetNoteEndPosition(bucket, i) + 1;
            }
            // The optimizer sees the finished text for this part only. CountLength passes true
            // here, so the lengths it reports are measured after optimization.
            if (optimize)
            {
                result = new MmlOptimizer(result).Execute();
            }
            return result;
        }

        /// <summary>
        /// Writes the span of ticks start..end (both inclusive) as one note or rest, using tied
        /// lengths. Moving between octaves emits '&lt;' or '&gt;' and updates currentOctave for
        /// the caller. Notes always start with an explicit "v" volume.
        /// </summary>
        private static string NoteToMml(List<Note> bucket, int start, int end, ref int currentOctave)
        {
            // start and end are both inclusive, hence the +1. For example, ticks 0–95 give 96,
            // which TickToNoteLength turns into [4].
            var lengths = TickToNoteLength(end - start + 1);

            // An empty list means the span has no representation. This happens for fewer than 6
            // ticks, or when the final search in TickToNoteLength finds no mix.
            if (lengths.Count == 0)
            {
                throw new FormatException(Resources.Get("InvalidNoteLength"));
            }
            // Merging equal pairs can shorten the tie chain, for example eight 8s into a single 1.
            lengths = OptimizeNoteLength(lengths);

            var result = "";
            // A null entry at the run's first tick marks a rest. Rests carry no volume or pitch,
            // so currentOctave is left unchanged for the next note.
            if (bucket[start] == null)
            {
                for (var i = 0; i < lengths.Count; i++)
                {
                    // Each tied piece repeats the "r". For example, 60 ticks become [8, 64, 64],
                    // written "r8&r64&r64", which is 48 + 6 + 6 ticks.
                    result = String.Concat(result, "r", lengths[i].Length.ToString());
                    if (lengths[i].IsDotted)
                    {
                        result += ".";
                    }
                    if (i + 1 < lengths.Count)
                    {
                        result += "&";
                    }
                }
            }
            else
            {
                // Volume is written before every note, even when it equals the previous one. Any
                // merging of repeated values is left to MmlOptimizer.
                result = String.Concat(result, "v", bucket[start].Volume.ToString());
                // At most one of the two loops below runs. For example, currentOctave 4 and a note
                // in octave 2 emit "<<", and currentOctave becomes 2 for later runs.
                var nextOctave = Pitch.ToOctave(bucket[start].Key);
                for (var i = currentOctave; i < nextOctave; i++)
                {
                    result += ">";
                }
                for (var i = currentOctave; i > nextOctave; i--)
                {
                    result += "<";
                }
                currentOctave = nextOctave;
                // The pitch letter is repeated for every tied piece, so 60 ticks of C are written
                // "c8&c64&c64".
                for (var i = 0; i < lengths.Count; i++)
                {
                    // The relative key picks one of twelve names, using sharps ("+") only and
                    // never flats. Any value outside 0–11 throws.
                    switch (Pitch.ToRelativeKey(bucket[start].Key))
                    {
                        case 0:
                            result += "c";
                            break;
                        case 1:
                            result += "c+";
                            break;
                        case 2:
                            result += "d";
                            break;
                        case 3:
                            result += "d+";
                            break;
                        case 4:
                            result += "e";
                            break;
                        case 5:
                            result += "f";
                            break;
                        case 6:
                            result += "f+";
                            break;
                        case 7:
                            result += "g";
                            break;
                        case 8:
                            result += "g+";
                            break;
                        case 9:
                            result += "a";
                            break;
                        case 10:
                            result += "a+";
                            break;
                        case 11:
                            result += "b";
                            break;
                        default:
                            throw new InvalidOperationException();
                    }
                    result += lengths[i].Length.ToString();
                    if (lengths[i].IsDotted)
                    {
                        result += ".";
                    }
                    if (i + 1 < lengths.Count)
                    {
                        result += "&";
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns pieces whose tick values add up to tick. Length n counts as 384/n ticks with
        /// integer division, and a dot multiplies by 1.5 and truncates, as ParseKey does. Up to 69
        /// ticks a fixed table is used. From 70 ticks it tries one repeated length chosen by
        /// divisibility, and then a mix of 11- and 8-tick pieces. Examples: 7 gives [54] because
        /// 384/54 is 7, and 28 gives a dotted 20 because 384/20 is 19 and (int)(19 × 1.5) is 28.
        /// </summary>
        private static IList<NoteLength> TickToNoteLength(int tick)
        {
            // The shortest piece used, length 64, is 6 ticks, so nothing fits below that. The
            // empty list makes NoteToMml throw.
            if (tick <= 5)
            {
                return new List<NoteLength>();
            }
            else if (tick == 6)
            {
                return new List<NoteLength>() { new NoteLength(64, false) };
            }
            else if (tick == 7)
            {
                return new List<NoteLength>() { new NoteLength(54, false) };
            }
            else if (tick == 8)
            {
                return new List<NoteLength>() { new NoteLength(48, false) };
            }
            else if (tick == 9)
            {
                return new List<NoteLength>() { new NoteLength(42, false) };
            }
            else if (tick == 10)
            {
                return new List<NoteLength>() { new NoteLength(38, false) };
            }
            else if (tick == 11)
            {
                return new List<NoteLength>() { new NoteLength(34, false) };
            }
            else if (tick == 12)
            {
                return new List<NoteLength>() { new NoteLength(32, false) };
            }
            else if (tick == 13)
            {
                return new List<NoteLength>() { new NoteLength(29, false) };
            }
            else if (tick == 14)
            {
                return new List<NoteLength>() { new NoteLength(27, false) };
            }
            else if (tick == 15)
            {
                return new List<NoteLength>() { new NoteLength(25, false) };
            }
            else if (tick == 16)
            {
                return new List<NoteLength>() { new NoteLength(24, false) };
            }
            else if (tick == 17)
            {
                return new List<NoteLength>() { new NoteLength(22, false) };
            }
            else if (tick == 18)
            {
                return new List<NoteLength>() { new NoteLength(21, false) };
            }
            else if (tick == 19)
            {
                return new List<NoteLength>() { new NoteLength(20, false) };
            }
            else if (tick == 20)
            {
                return new List<NoteLength>() { new NoteLength(19, false) };
            }
            else if (tick == 21)
            {
                return new List<NoteLength>() { new NoteLength(18, false) };
            }
            else if (tick == 22)
            {
                return new List<NoteLength>() { new NoteLength(17, false) };
            }
            else if (tick == 23)
            {
                // 23 has no single length, so it is split into 12 + 11 ticks (384/32 and 384/34).
                return new List<NoteLength>() { new NoteLength(32, false), new NoteLength(34, false) };
            }
            else if (tick == 24)
            {
                return new List<NoteLength>() { new NoteLength(16, false) };
            }
            else if (tick == 25)
            {
                return new List<NoteLength>() { new NoteLength(15, false) };
            }
            else if (tick == 26)
            {
                return new List<NoteLength>() { new NoteLength(28, false), new NoteLength(29, false) };
            }
            else if (tick == 27)
            {
                return new List<NoteLength>() { new NoteLength(14, false) };
            }
            else if (tick == 28)
            {
                // Dotted entries rely on the parser truncating: 19 × 1.5 = 28.5 reads back as 28.
                return new List<NoteLength>() { new NoteLength(20, true) };
            }
            else if (tick == 29)
            {
                return new List<NoteLength>() { new NoteLength(13, false) };
            }
            else if (tick == 30)
            {
                return new List<NoteLength>() { new NoteLength(19, true) };
            }
            else if (tick == 31)
            {
                return new List<NoteLength>() { new NoteLength(18, true) };
            }
            else if (tick == 32)
            {
                return new List<NoteLength>() { new NoteLength(12, false) };
            }
            else if (tick == 33)
            {
                return new List<NoteLength>() { new NoteLength(17, true) };
            }
            else if (tick == 34)
            {
                return new List<NoteLength>() { new NoteLength(11, false) };
            }
            else if (tick == 35)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(34, false) };
            }
            else if (tick == 36)
            {
                return new List<NoteLength>() { new NoteLength(16, true) };
            }
            else if (tick == 37)
            {
                return new List<NoteLength>() { new NoteLength(15, true) };
            }
            else if (tick == 38)
            {
                return new List<NoteLength>() { new NoteLength(10, false) };
            }
            else if (tick == 39)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(25, false) };
            }
            else if (tick == 40)
            {
                return new List<NoteLength>() { new NoteLength(14, true) };
            }
            else if (tick == 41)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(22, false) };
            }
            else if (tick == 42)
            {
                return new List<NoteLength>() { new NoteLength(9, false) };
            }
            else if (tick == 43)
            {
                return new List<NoteLength>() { new NoteLength(13, true) };
            }
            else if (tick == 44)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(19, false) };
            }
            else if (tick == 45)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(18, false) };
            }
            else if (tick == 46)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(17, false) };
            }
            else if (tick == 47)
            {
                return new List<NoteLength>() { new NoteLength(16, true), new NoteLength(34, false) };
            }
            else if (tick == 48)
            {
                return new List<NoteLength>() { new NoteLength(8, false) };
            }
            else if (tick == 49)
            {
                // 49 is a dotted 13 plus a 64: 384/13 = 29, (int)(29 × 1.5) = 43, and 43 + 6 = 49.
                return new List<NoteLength>() { new NoteLength(13, true), new NoteLength(64, false) };
            }
            else if (tick == 50)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(19, false), new NoteLength(64, false) };
            }
            else if (tick == 51)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(18, false), new NoteLength(64, false) };
            }
            else if (tick == 52)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(17, false), new NoteLength(64, false) };
            }
            else if (tick == 53)
            {
                return new List<NoteLength>() { new NoteLength(16, true), new NoteLength(34, false), new NoteLength(64, false) };
            }
            else if (tick == 54)
            {
                return new List<NoteLength>() { new NoteLength(8, false), new NoteLength(64, false) };
            }
            else if (tick == 55)
            {
                // Past 54 ticks, entries reuse a shorter entry and add 6-tick 64s. For example, 55
                // is the 43-tick dotted 13 plus two 64s.
                return new List<NoteLength>() { new NoteLength(13, true), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 56)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(19, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 57)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(18, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 58)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(17, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 59)
            {
                return new List<NoteLength>() { new NoteLength(16, true), new NoteLength(34, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 60)
            {
                return new List<NoteLength>() { new NoteLength(8, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 61)
            {
                return new List<NoteLength>() { new NoteLength(13, true), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 62)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(19, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 63)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(18, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 64)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(17, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 65)
            {
                return new List<NoteLength>() { new NoteLength(16, true), new NoteLength(34, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 66)
            {
                return new List<NoteLength>() { new NoteLength(8, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 67)
            {
                return new List<NoteLength>() { new NoteLength(13, true), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 68)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(19, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick == 69)
            {
                return new List<NoteLength>() { new NoteLength(16, false), new NoteLength(18, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false), new NoteLength(64, false) };
            }
            else if (tick % 384 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 384; i++)
                {
                    lengths.Add(new NoteLength(1, false));
                }
                return lengths;
            }
            else if (tick % 192 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 192; i++)
                {
                    lengths.Add(new NoteLength(2, false));
                }
                return lengths;
            }
            else if (tick % 96 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 96; i++)
                {
                    lengths.Add(new NoteLength(4, false));
                }
                return lengths;
            }
            else if (tick % 48 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 48; i++)
                {
                    lengths.Add(new NoteLength(8, false));
                }
                return lengths;
            }
            else if (tick % 24 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 24; i++)
                {
                    lengths.Add(new NoteLength(16, false));
                }
                return lengths;
            }
            else if (tick % 12 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 12; i++)
                {
                    lengths.Add(new NoteLength(32, false));
                }
                return lengths;
            }
            else if (tick % 32 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 32; i++)
                {
                    lengths.Add(new NoteLength(12, false));
                }
                return lengths;
            }
            else if (tick % 16 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 16; i++)
                {
                    lengths.Add(new NoteLength(24, false));
                }
                return lengths;
            }
            else if (tick % 8 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 8; i++)
                {
                    lengths.Add(new NoteLength(48, false));
                }
                return lengths;
            }

            else if (tick % 576 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 576; i++)
                {
                    lengths.Add(new NoteLength(1, true));
                }
                return lengths;
            }
            else if (tick % 288 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 288; i++)
                {
                    lengths.Add(new NoteLength(2, true));
                }
                return lengths;
            }
            else if (tick % 144 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 144; i++)
                {
                    lengths.Add(new NoteLength(4, true));
                }
                return lengths;
            }
            else if (tick % 72 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 72; i++)
                {
                    lengths.Add(new NoteLength(8, true));
                }
                return lengths;
            }
            else if (tick % 36 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 36; i++)
                {
                    lengths.Add(new NoteLength(16, true));
                }
                return lengths;
            }
            else if (tick % 18 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 18; i++)
                {
                    lengths.Add(new NoteLength(32, true));
                }
                return lengths;
            }
            else if (tick % 9 == 0)
            {
                var lengths = new List<NoteLength>();
                for (var i = 0; i < tick / 9; i++)
                {
                    lengths.Add(new NoteLength(64, true));
                }
                return lengths;
            }

            // Last resort: i pieces of length 34 (11 ticks each) plus j pieces of length 48 (8
            // ticks each), trying the fewest 34s first. Every whole number above 69 is a sum of
            // 11s and 8s, so any tick reaching here gets a result. Example: 73 fails for i = 0, 1
            // and 2, then i = 3 leaves 40 = 5 × 8, giving three 34s and five 48s.
            for (var i = 0; i * 11 <= tick; i++)
            {
                for (var j = 0; j * 8 <= tick; j++)
                {
                    if (11 * i + 8 * j == tick)
                    {
                        var lengths = new List<NoteLength>();
                        for (var k = 0; k < i; k++)
                        {
                            lengths.Add(new NoteLength(34, false));
                        }
                        for (var k = 0; k < j; k++)
                        {
                            lengths.Add(new NoteLength(48, false));
                        }
                        return lengths;
                    }
                }
            }
            return new List<NoteLength>();
        }

        /// <summary>
        /// Merges each adjacent pair of equal pieces into one piece of half the length number,
        /// because two n-pieces last as long as one n/2-piece. Pairs are taken at positions 0–1,
        /// 2–3 and so on, and the method recurses until a pass merges nothing. Example:
        /// [16,16,16,16] becomes [8,8] and then [4]. Because pairing is positional, [4,4,4,4,4]
        /// becomes [2,2,4] and then [1,4], and stops there.
        /// </summary>
        private static IList<NoteLength> OptimizeNoteLength(IList<NoteLength> lengths)
        {
            // A single piece or an empty list has nothing to pair, and returning it also ends the
            // recursion.
            if (lengths.Count < 2)
            {
                return lengths;
            }
            var result = new List<NoteLength>();
            for (var i = 0; i < lengths.Count; i += 2)
            {
                if (i + 1 < lengths.Count)
                {
                    if (lengths[i].Length == lengths[i + 1].Length && lengths[i].IsDotted == lengths[i + 1].IsDotted)
                    {
                        // An odd length number cannot be halved into a whole MML length, so such
                        // pairs are kept as they are. Dotted pairs halve the same way and keep
                        // their dot.
                        if (lengths[i].Length % 2 == 0)
                        {
                            var length = lengths[i].Length / 2;
                            if (1 <= length && length <= 64)
                            {
                                result.Add(new NoteLength(length, lengths[i].IsDotted));
                            }
                            else
                            {
                                result.Add(lengths[i]);
                                result.Add(lengths[i + 1]);
                            }
                        }
                        else
                        {
                            result.Add(lengths[i]);
                            result.Add(lengths[i + 1]);
                        }
                    }
                    else
                    {
                        result.Add(lengths[i]);
                        result.Add(lengths[i + 1]);
                    }
                }
                else
                {
                    result.Add(lengths[i]);
                }
            }
            // Equal counts mean no pair merged in this pass. Otherwise the merged pieces may now
            // pair with each other, so the method runs again. Each repeat shrinks the list, so the
            // recursion ends.
            if ((lengths.Count == result.Count))
            {
                return result;
            }
            else
            {
                return OptimizeNoteLength(result);
            }
        }

        /// <summary>
        /// Accepts either text form after trimming surrounding whitespace; the prefix check is
        /// case-sensitive. tempos is null for "MMLEVENT@". For "MML@" it is the first segment's
        /// tempo map, with 120 added at tick 0 if none was set there. Each bucket becomes a new
        /// Part with initial values and an ID, and its notes come from BucketModel.BucketToPart.
        /// Any other text throws with the "UnknownMmlFormat" resource message.
        /// </summary>
        public static List<Part> Parse(string mmlOrEvent, out SortedDictionary<int, int> tempos)
        {
            List<List<Note>> buckets;
            mmlOrEvent = mmlOrEvent.Trim();
            if (mmlOrEvent.StartsWith("MMLEVENT@"))
            {
                tempos = null;
                buckets = new List<List<Note>> { ParseMmlEvent(mmlOrEvent) };
            }
            else if (mmlOrEvent.StartsWith("MML@"))
            {
                buckets = ParseMml(mmlOrEvent, out tempos);
            }
            else
            {
                throw new Exception(Resources.Get("UnknownMmlFormat"));
            }

            var parts = new List<Part>();
            foreach (var bucket in buckets)
            {
                var part = new Part();
                part.SetInitialValue();
                part.SetID();
                part.Notes = BucketModel.BucketToPart(bucket);
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>
        /// Parses one part with fresh state: default length 96 ticks (the value LengthToTicks gives
        /// for "4"), octave 4 and volume 8. Tempo commands are still parsed into a local map, which
        /// is then dropped. A trailing ";" is not stripped here, so it makes ParsePart throw.
        /// </summary>
        private static List<Note> ParseMmlEvent(string mmlEvent)
        {
            mmlEvent = mmlEvent.Remove(0, "MMLEVENT@".Length);
            var defaultLength = 96;
            var currentOctave = 4;
            var currentVolume = 8;
            var tempos = new SortedDictionary<int, int>();
            return ParsePart(ref mmlEvent, ref defaultLength, ref currentOctave, ref currentVolume, ref tempos);
        }

        /// <summary>
        /// Splits the body on commas and parses each segment with its own fresh defaults, so "l",
        /// "o" and "v" settings never carry into the next segment. Only the first segment's tempo
        /// map is returned; tempo commands in later segments are parsed and discarded. Every bucket
        /// is then padded with nulls to the longest one, so all parts span the same number of
        /// ticks.
        /// </summary>
        private static List<List<Note>> ParseMml(string mml, out SortedDictionary<int, int> tempos)
        {
            mml = mml.Remove(0, "MML@".Length);
            var buckets = new List<List<Note>>();
            tempos = null;
            var streamMmls = mml.Split(',');
            for (var i = 0; i < streamMmls.Length; i++)
            {
                var streamMml = streamMmls[i];
                if (i == streamMmls.Length - 1)
                {
                    // Replace removes every ";" in the last segment, not just a trailing one. A
                    // ";" in an earlier segment is left in place and makes ParsePart throw.
                    streamMml = streamMml.Replace(";", "");
                }
                var defaultLength = 96;
                var currentOctave = 4;
                var currentVolume = 8;
                var thisTempo = new SortedDictionary<int, int>();
                buckets.Add(ParsePart(ref streamMml, ref defaultLength, ref currentOctave, ref currentVolume, ref thisTempo));
                // The first segment's map is kept even when it is empty; the null check only tells
                // the first pass apart from later ones.
                if (tempos == null)
                {
                    tempos = thisTempo;
                }
            }
            // Split always returns at least one segment, so Max always has input here.
            var maxLength = buckets.Max(part => part.Count);
            foreach (var bucket in buckets)
            {
                while (bucket.Count < maxLength)
                {
                    bucket.Add(null);
                }
            }
            // The default tempo goes into the first segment's map, and only when that segment set
            // no tempo at tick 0.
            if (!tempos.ContainsKey(0))
            {
                tempos.Add(0, 120);
            }
            return buckets;
        }

        /// <summary>
        /// Consumes mml from the front, one command per pass, until the string is empty; every
        /// branch either removes text or throws, which guarantees the loop ends. The bucket gains
        /// one entry per tick. All ticks of a note hold the same Note object, and rests are null,
        /// which is how later code finds where runs begin and end. previousNote and continueNote
        /// carry tie state from one command to the next.
        /// </summary>
        private static List<Note> ParsePart(ref string mml, ref int defaultLength, ref int currentOctave, ref int currentVolume, ref SortedDictionary<int, int> tempos)
        {
            var bucket = new List<Note>();
            Note previousNote = null;
            var continueNote = false;
            while (mml != "")
            {
                // Octave changes have no bounds here; keys that go out of range are clamped later
                // in ParseKey.
                if (mml.StartsWith("<"))
                {
                    currentOctave -= 1;
                    mml = mml.Remove(0, 1);
                }
                else if (mml.StartsWith(">"))
                {
                    currentOctave += 1;
                    mml = mml.Remove(0, 1);
                }
                else if (mml.StartsWith("v"))
                {
                    currentVolume = ParseVolume(ref mml);
                }
                else if (mml.StartsWith("t"))
                {
                    // A tempo is keyed by bucket.Count, the tick at which the next note or rest
                    // begins. When two tempos share a tick, the later one wins.
                    var tempo = ParseTempo(ref mml);
                    if (tempos.ContainsKey(bucket.Count))
                    {
                        tempos[bucket.Count] = tempo;
                    }
                    else
                    {
                        tempos.Add(bucket.Count, tempo);
                    }
                }
                else if (mml.StartsWith("l"))
                {
                    defaultLength = ParseDefaultLength(ref mml);
                }
                else if (mml.StartsWith("o"))
                {
                    currentOctave = ParseOctave(ref mml);
                }
                else if (mml.StartsWith("a") || mml.StartsWith("b") || mml.StartsWith("c") || mml.StartsWith("d") || mml.StartsWith("e") || mml.StartsWith("f") || mml.StartsWith("g") || mml.StartsWith("n"))
                {
                    // This handles both letter notes and "n" absolute keys. ParseKey also consumes
                    // the length and dot that follow.
                    var keyAndTick = ParseKey(currentOctave, defaultLength, ref mml);
                    // After "&", the new ticks repeat previousNote, so the tie extends one Note
                    // object instead of starting another. The tied token's own key is parsed but
                    // not used. After a rest previousNote is null, so a tie there adds rest ticks.
                    if (continueNote)
                    {
                        for (var i = 0; i < keyAndTick.Ticks; i++)
                        {
                            bucket.Add(previousNote);
                        }
                        continueNote = false;
                    }
                    else
                    {
                        // Each note takes the volume from the most recent "v" command. Length is 1
                        // because duration is expressed by how many bucket entries share this
                        // object.
                        var currentNote = new Note()
                        {
                            Key = keyAndTick.Key,
                            Volume = currentVolume,
                            Selected = false,
                            IsRest = false,
                            Editing = false,
                            Length = 1
                        };
                        for (var i = 0; i < keyAndTick.Ticks; i++)
                        {
                            bucket.Add(currentNote);
                        }
                        previousNote = currentNote;
                    }
                }
                else if (mml.StartsWith("r"))
                {
                    // A rest clears the tie state, so "&" written before a rest does not join the
                    // notes on either side of it.
                    var restLength = ParseRest(defaultLength, ref mml);
                    for (var i = 0; i < restLength; i++)
                    {
                        bucket.Add(null);
                    }
                    continueNote = false;
                    previousNote = null;
                }
                else if (mml.StartsWith("&"))
                {
                    // "&" only sets a flag. The flag survives any non-note commands in between and
                    // applies to the next note.
                    mml = mml.Remove(0, 1);
                    continueNote = true;
                }
                else
                {
                    // Any other character throws, including spaces and ";".
                    throw new Exception(Resources.Get("UnknownMmlFormat"));
                }
            }
            return bucket;
        }

        /// <summary>
        /// Skips the "v" and reads the digits after it. If there are no digits, Int32.Parse of an
        /// empty string throws FormatException. The value is not range-checked.
        /// </summary>
        private static int ParseVolume(ref string mml)
        {
            var volume = "";
            mml = mml.Remove(0, 1);
            while (mml.Length > 0 && Char.IsDigit(mml[0]))
            {
                volume += mml[0];
                mml = mml.Remove(0, 1);
            }
            return Int32.Parse(volume);
        }

        /// <summary>
        /// Uses the same digit scan as volume. The tempo is stored exactly as written, and a bare
        /// "t" throws FormatException.
        /// </summary>
        private static int ParseTempo(ref string mml)
        {
            var tempo = "";
            mml = mml.Remove(0, 1);
            while (mml.Length > 0 && Char.IsDigit(mml[0]))
            {
                tempo += mml[0];
                mml = mml.Remove(0, 1);
            }
            return Int32.Parse(tempo);
        }

        /// <summary>
        /// Returns ticks, not the MML number. "l8" gives 48, and "l8." gives 48 × 1.5 = 72. A bare
        /// "l" or a dot with no digits throws FormatException inside LengthToTicks.
        /// </summary>
        private static int ParseDefaultLength(ref string mml)
        {
            mml = mml.Remove(0, 1);
            var length = "";
            while (mml.Length > 0 && Char.IsDigit(mml[0]))
            {
                length += mml[0];
                mml = mml.Remove(0, 1);
            }
            if (mml.Length > 0)
            {
                if (mml[0] == '.')
                {
                    length += mml[0];
                    mml = mml.Remove(0, 1);
                }
            }
            var multiplyer = 1.0;
            if (length.EndsWith("."))
            {
                multiplyer = 1.5;
                length = length.Replace(".", "");
            }

            return (int)(LengthToTicks(length) * multiplyer);
        }

        /// <summary>
        /// Uses integer division: "4" gives 96, "64" gives 6 and "5" gives 76, truncated from 76.8.
        /// "0" throws DivideByZeroException, and numbers above 384 give 0 ticks.
        /// </summary>
        private static int LengthToTicks(string length)
        {
            return 384 / Int32.Parse(length);
        }

        /// <summary>
        /// Sets an absolute octave that later "&lt;" and "&gt;" commands move from; a bare "o"
        /// throws FormatException.
        /// </summary>
        private static int ParseOctave(ref string mml)
        {
            var octave = "";
            mml = mml.Remove(0, 1);
            while (mml.Length > 0 && Char.IsDigit(mml[0]))
            {
                octave += mml[0];
                mml = mml.Remove(0, 1);
            }
            return Int32.Parse(octave);
        }

        /// <summary>
        /// Result of reading one note token: the clamped absolute key and its duration in ticks.
        /// </summary>
        private class KeyAndTicks
        {
            /// <summary>
            /// Absolute key after clamping to 0–107.
            /// </summary>
            public int Key;
            /// <summary>
            /// Duration in bucket entries; the default length already counts as ticks.
            /// </summary>
            public int Ticks;
        }

        /// <summary>
        /// Reads one pitch token and its optional length. An "n" token gives an absolute key
        /// directly. A letter token gives a semitone within the octave, which Pitch.ToAbsoluteKey
        /// combines with currentOctave. The key is clamped, and then the length is read with the
        /// same digit-and-dot rules as rests.
        /// </summary>
        private static KeyAndTicks ParseKey(int currentOctave, int defaultLength, ref string mml)
        {
            int key;
            if (mml.StartsWith("n"))
            {
                mml = mml.Remove(0, 1);
                var absoluteKeyText = "";
                while (mml.Length > 0 && Char.IsDigit(mml[0]))
                {
                    absoluteKeyText += mml[0];
                    mml = mml.Remove(0, 1);
                }
                // An "n" with no digits, or with digits too large for an int, throws the format
                // exception.
                if (!Int32.TryParse(absoluteKeyText, out key))
                {
                    throw new Exception(Resources.Get("UnknownMmlFormat"));
                }
            }
            else
            {
                var keyText = "";
                // A letter followed by "+" or "-" is read as one token; anything else after the
                // letter is left for the next command.
                if (mml.Length >= 2 && (mml[1] == '+' || mml[1] == '-'))
                {
                    keyText = mml.Substring(0, 2);
                    mml = mml.Remove(0, 2);
                }
                else if (mml.Length >= 1)
                {
                    keyText = mml.Substring(0, 1);
                    mml = mml.Remove(0, 1);
                }
                else
                {
                    throw new Exception(Resources.Get("UnknownMmlFormat"));
                }

                // c- maps to -1 and b+ to 12, so these two reach into the neighbouring octave once
                // ToAbsoluteKey adds the octave.
                switch (keyText)
                {
                    case "c":
                        key = 0;
                        break;
                    case "c+":
                        key = 1;
                        break;
                    case "c-":
                        key = -1;
                        break;
                    case "d":
                        key = 2;
                        break;
                    case "d+":
                        key = 3;
                        break;
                    case "d-":
                        key = 1;
                        break;
                    case "e":
                        key = 4;
                        break;
                    case "e+":
                        key = 5;
                        break;
                    case "e-":
                        key = 3;
                        break;
                    case "f":
                        key = 5;
                        break;
                    case "f+":
                        key = 6;
                        break;
                    case "f-":
                        key = 4;
                        break;
                    case "g":
                        key = 7;
                        break;
                    case "g+":
                        key = 8;
                        break;
                    case "g-":
                        key = 6;
                        break;
                    case "a":
                        key = 9;
                        break;
                    case "a+":
                        key = 10;
                        break;
                    case "a-":
                        key = 8;
                        break;
                    case "b":
                        key = 11;
                        break;
                    case "b+":
                        key = 12;
                        break;
                    case "b-":
                        key = 10;
                        break;
                    default:
                        throw new Exception(Resources.Get("UnknownMmlFormat"));
                }
                key = Pitch.ToAbsoluteKey(currentOctave, key);
            }

            // Keys out of range, whether from "n" numbers or from octave shifts, are pinned to the
            // lowest key or to 107 rather than rejected.
            if (key < 0)
            {
                key = 0;
            }
            if (key >= Pitch.NumKeys)
            {
                key = 107;
            }

            // Length digits are optional here. An empty result falls back to defaultLength, which
            // is already in ticks.
            var length = "";
            while (mml.Length > 0 && Char.IsDigit(mml[0]))
            {
                length += mml[0];
                mml = mml.Remove(0, 1);
            }
            if (mml.Length > 0)
            {
                if (mml[0] == '.')
                {
                    length += mml[0];
                    mml = mml.Remove(0, 1);
                }
            }
            // The dot scales the default length too. With the default of 96, "c." gives 144, while
            // "c8." gives 72.
            var multiplyer = 1.0;
            if (length.EndsWith("."))
            {
                multiplyer = 1.5;
                length = length.Replace(".", "");
            }

            return new KeyAndTicks()
            {
                Key = key,
                Ticks = (int)((length == String.Empty ? defaultLength : LengthToTicks(length)) * multiplyer)
            };
        }

        /// <summary>
        /// Skips the "r" and reads an optional length and dot with the same rules as notes. It
        /// returns the number of null entries to add, for example 144 for "r." when the default is
        /// 96.
        /// </summary>
        private static int ParseRest(int defaultLength, ref string mml)
        {
            mml = mml.Remove(0, 1);
            var length = "";
            while (mml.Length > 0 && Char.IsDigit(mml[0]))
            {
                length += mml[0];
                mml = mml.Remove(0, 1);
            }
            if (mml.Length > 0)
            {
                if (mml[0] == '.')
                {
                    length += mml[0];
                    mml = mml.Remove(0, 1);
                }
            }
            var multiplyer = 1.0;
            if (length.EndsWith("."))
            {
                multiplyer = 1.5;
                length = length.Replace(".", "");
            }

            return (int)((length == String.Empty ? defaultLength : LengthToTicks(length)) * multiplyer);
        }

        /// <summary>
        /// One piece of a tied note or rest. Length is the MML number, lasting 384/Length ticks,
        /// and IsDotted appends ".".
        /// </summary>
        private class NoteLength
        {
            /// <summary>
            /// MML length number. Writing only produces numbers from 1 to 64, and
            /// OptimizeNoteLength keeps merged values in that range.
            /// </summary>
            public int Length;
            /// <summary>
            /// When set, NoteToMml writes "." after the number, which the parser reads as ×1.5
            /// ticks.
            /// </summary>
            public bool IsDotted;
            public NoteLength(int length, bool isDotted)
            {
                Length = length;
                IsDotted = isDotted;
            }
        }
    }
}
