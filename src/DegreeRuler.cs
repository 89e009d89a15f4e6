/*
 * Computes where a degree ruler should mark keys for the one selected note of a score, working on
 * a background task. It first checks that the ruler is on and that exactly one note in one part is
 * selected, then finds that note's start, length and key by summing the lengths of the notes
 * before it. The chosen degree picks a semitone interval, widened by one where the narrower step,
 * shifted by transposeToC, is a sharp. Two locations are built, one above the note and one an
 * octave lower, and each key is then folded by octaves into the range 0 to Pitch.NumKeys minus
 * one.
 */
using System.Linq;
using System.Threading.Tasks;

namespace Solrivik {
    public class DegreeRuler {
        /// <summary>
        /// Returns an empty result, after SetInitialValue, when nothing should be shown, and null
        /// when the token is cancelled at one of the three checkpoints, so callers must tell those
        /// two apart. A RulerDegree outside 2 to 8 throws InvalidOperationException inside the
        /// task, which faults the returned task.
        /// </summary>
        public static async Task<RulerResult> ExecuteAsync(
            Score model,
            MenubarModel mode,
            int transposeToC,
            System.Threading.CancellationTokenSource token) {
            return await Task.Run(() => {
                var result = new RulerResult();
                result.SetInitialValue();

                if(!mode.DegreeRulerEnabled) {
                    return result;
                }

                // No selected notes at all, or selections spread over several parts, both leave
                // the ruler empty.
                if(model.Parts.Count(p => p.Notes.Any(n => n.Selected)) != 1) {
                    return result;
                }

                var part = model.Parts.First(p => p.Notes.Any(n => n.Selected));
                // The chosen part must hold exactly one selected note, and parts of type NoScale
                // get no ruler.
                if(part.Notes.Count(n => n.Selected) != 1 || part.Type == PartType.NoScale) {
                    return result;
                }

                if(token.IsCancellationRequested) {
                    return null;
                }

                // Start accumulates the lengths of every note before the selected one, so notes
                // are taken as laid end to end in part order; for lengths 4 and 2 followed by a
                // selected note of length 8, start is 6 and length is 8, and pitch is that note's
                // key.
                var start = 0;
                var length = 0;
                var pitch = 0;
                foreach(var note in part.Notes) {
                    length = note.Length;
                    pitch = note.Key;
                    if(note.Selected) {
                        break;
                    }
                    start += note.Length;
                }

                if(token.IsCancellationRequested) {
                    return null;
                }

                // Each degree from 2 to 8 adds two locations with the selected note's start and
                // length: one interval above the note, and the same interval minus an octave,
                // which lies below it.
                switch(mode.RulerDegree) {
                    case 2:
                        // The key one semitone up, shifted by transposeToC, is tested; if
                        // Pitch.IsSharp reports it, the second is two semitones, otherwise one.
                        // With pitch 60 and transposeToC 0, key 61 is tested and the marks go at
                        // 62 or 61, plus the same an octave lower.
                        if(Pitch.IsSharp(pitch + transposeToC + 1)) {
                            result.Locations.Add(new() { Key = pitch + 2, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 2 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        } else {
                            result.Locations.Add(new() { Key = pitch + 1, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 1 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        }
                        break;
                    // Thirds, fifths, sixths and sevenths follow the same pattern: test the
                    // narrower interval of 3, 6, 8 or 10 semitones and step up by one where it
                    // lands on a sharp.
                    case 3:
                        if(Pitch.IsSharp(pitch + transposeToC + 3)) {
                            result.Locations.Add(new() { Key = pitch + 4, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 4 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        } else {
                            result.Locations.Add(new() { Key = pitch + 3, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 3 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        }
                        break;
                    case 4:
                        // The fourth takes five semitones, or six where five would leave the key
                        // (from the key's fourth step).
                        if(Pitch.IsSharp(pitch + transposeToC + 5)) {
                            result.Locations.Add(new() { Key = pitch + 6, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 6 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        } else {
                            result.Locations.Add(new() { Key = pitch + 5, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 5 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        }
                        break;
                    case 5:
                        if(Pitch.IsSharp(pitch + transposeToC + 6)) {
                            result.Locations.Add(new() { Key = pitch + 7, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 7 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        } else {
                            result.Locations.Add(new() { Key = pitch + 6, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 6 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        }
                        break;
                    case 6:
                        if(Pitch.IsSharp(pitch + transposeToC + 8)) {
                            result.Locations.Add(new() { Key = pitch + 9, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 9 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        } else {
                            result.Locations.Add(new() { Key = pitch + 8, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 8 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        }
                        break;
                    case 7:
                        if(Pitch.IsSharp(pitch + transposeToC + 10)) {
                            result.Locations.Add(new() { Key = pitch + 11, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 11 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        } else {
                            result.Locations.Add(new() { Key = pitch + 10, Start = start, Length = length });
                            result.Locations.Add(new() { Key = pitch + 10 - Pitch.NumKeysInOctave, Start = start, Length = length });
                        }
                        break;
                    case 8:
                        // The octave is always twelve semitones, so no key check is made. Both
                        // locations are placed a full octave from the note, one above and one below.
                        result.Locations.Add(new() { Key = pitch + Pitch.NumKeysInOctave, Start = start, Length = length });
                        result.Locations.Add(new() { Key = pitch - Pitch.NumKeysInOctave, Start = start, Length = length });
                        break;
                    default:
                        throw new System.InvalidOperationException();
                }

                // This last check comes before the keys are folded, so a cancelled run returns
                // null rather than locations whose keys were not yet folded into range.
                if(token.IsCancellationRequested) {
                    return null;
                }

                // Keys pushed below zero, such as the lower mark of a low note, or at or above
                // Pitch.NumKeys, are moved an octave at a time until they fall inside 0 to
                // Pitch.NumKeys minus one; the Location objects are changed in place.
                foreach(var l in result.Locations) {
                    while(l.Key < 0) {
                        l.Key = Pitch.ToUpperOctave(l.Key);
                    }
                    while(l.Key >= Pitch.NumKeys) {
                        l.Key = Pitch.ToLowerOctave(l.Key);
                    }
                }

                return result;
            });
        }
    }
}
