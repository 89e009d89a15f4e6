using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik
{
    /// <summary>
    /// The length in characters of one part's optimized MML, without and with the score's tempos.
    /// Both are -1 when the part cannot be written as MML.
    /// </summary>
    public class MmlMeasure
    {
        public int SizeWithoutTempo;
        public int SizeWithTempo;

        /// <summary>
        /// Measures every part of the score, in part order, off the calling thread. Returns null
        /// when the token is cancelled before all parts are measured. The score should be a clone,
        /// since the editor may change the original meanwhile.
        /// </summary>
        public static Task<List<MmlMeasure>?> ExecuteAsync(Score score, CancellationTokenSource token)
        {
            return Task.Run<List<MmlMeasure>?>(() =>
            {
                var result = new List<MmlMeasure>();
                foreach (var part in score.Parts)
                {
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                    result.Add(new MmlMeasure()
                    {
                        SizeWithoutTempo = Mml.CountLength(part, new SortedDictionary<int, int>()),
                        SizeWithTempo = Mml.CountLength(part, score.Tempos),
                    });
                }
                return token.IsCancellationRequested ? null : result;
            });
        }
    }
}
