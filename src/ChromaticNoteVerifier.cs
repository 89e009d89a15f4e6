/*
 * Flags each non-rest note outside NoScale parts whose key, shifted by transposeToC and folded
 * into octave 4, is one IsSharp flags, and returns their part and index; with the check turned off
 * it returns an empty set.
 */
namespace Solrivik;

public class ChromaticNoteVerifier
{
    public static async Task<ChromaticNotes> ExecuteAsync(Score target, int transposeToC, MenubarModel mode, CancellationTokenSource token)
        => await Task.Run(() =>
        {
            ChromaticNotes result = new ChromaticNotes();
            if (!mode.CheckChromaticNote)
            {
                return result;
            }

            // Parts are scanned in parallel, so Locations is appended under a lock and its order
            // isn't fixed; a cancelled scan returns null rather than a partial list.
            Parallel.For(0, target.Parts.Count, p =>
            {
                if (target.Parts[p].Type != PartType.NoScale)
                {
                    for (int n = 0; n < target.Parts[p].Notes.Count; n++)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        if (!target.Parts[p].Notes[n].IsRest && Pitch.IsSharp(Pitch.ToKeyInOctave4(target.Parts[p].Notes[n].Key + transposeToC)))
                        {
                            lock (result)
                            {
                                result.Locations.Add(new Location() { Part = p, Index = n });
                            }
                        }
                    }
                }
            });

            if (token.IsCancellationRequested)
            {
                return null;
            }

            return result;
        });
}
