/*
 * Builds a lookup from tick to elapsed seconds for a score and records the time and tick of the
 * last sounding note. From walks every tick up to the length of the first part, adding time under
 * the tempo in force. It then finds the furthest note end across all parts. FromAsync runs the
 * same work on the thread pool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik
{
    public class TimingTable
    {
        public static async Task<TimingTable> FromAsync(Score model, CancellationTokenSource token)
        {
            return await Task.Run(() => From(model, token));
        }
        /// <summary>
        /// Returns null whenever cancellation is requested, before or during the tick loop, so
        /// callers must check for null.
        /// </summary>
        public static TimingTable From(Score model, CancellationTokenSource token)
        {
            var timingTable = new TimingTable();

            var maxTickLength = BucketModel.CountTotalTicks(model.Parts.First());

            if (token.IsCancellationRequested)
            {
                return null;
            }
            var sec = 0.0;
            var currentTempo = -1;
            for (var tick = 0; tick <= maxTickLength; tick++)
            {
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                if (model.Tempos.TryGetValue(tick, out var nextTempo)) currentTempo = nextTempo;
                // The step per tick scales with 120/tempo: at tempo 120 each tick adds the base
                // constant, at 240 half of it, and at 60 twice it. Seconds[t] is the time at the
                // start of tick t.
                var tempoRatio = (double)120 / currentTempo;
                var deltaSec = 0.005208333333333333 * tempoRatio;
                timingTable.Seconds.Add(sec);
                sec += deltaSec;
            }
            // Keeps Seconds non-empty when the loop never runs.
            if (timingTable.Seconds.Count == 0)
            {
                timingTable.Seconds.Add(0);
            }

            var maxTick = 0;
            foreach (var part in model.Parts)
            {
                // Sums note lengths up to and including the last non-rest note. Lengths 480, 240
                // and a 960 rest give 720, so EndTick is 719. A part of only rests gives 0, and if
                // every part does, EndTime and EndTick stay 0.
                var lastIndex = part.Notes.Select(note => note.IsRest).ToList().LastIndexOf(false);
                var tempTick = 0;
                for (int i = 0; i <= lastIndex; i++)
                {
                    tempTick += part.Notes[i].Length;
                }
                maxTick = System.Math.Max(maxTick, tempTick);
            }
            if (maxTick > 0)
            {
                timingTable.EndTime = timingTable.Seconds[maxTick - 1];
                timingTable.EndTick = maxTick - 1;
            }
            return timingTable;
        }


        public List<double> Seconds = new List<double>();
        public double EndTime;
        public int EndTick;
    }
}
