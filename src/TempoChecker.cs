/*
 * Returns the 0-based bar of the first tempo change, in ascending key order, that falls after the
 * start of a note in the part. It uses the same walk over beat sizes as the tempo check window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    public class TempoChecker
    {
        //不正な位置を小節として返す。-1は正常を表す
        public static int GetBarOfInvalidTempo(Part part,SortedDictionary<int, int> tempos, SortedDictionary<int, Beat> beats) 
        {
            var result = -1;
            var partData = BucketModel.PartToBucket(part.Notes);
            foreach (var key in tempos.Keys)
            {
                //そのキー位置にNoteが存在し、先頭でない場合、Notesから問題の小節を割り出す。
                if (partData[key] != null && 
                    BucketModel.GetNoteStartPosition(partData,key) < key && key <= BucketModel.GetNoteEndPosition(partData,key))
                {
                    Beat currentBeat = null;
                    var n = 0;
                    var bar = 0;
                    // With 1920-tick bars, a key of 2500 gives bar 1. A beat must exist at tick 0.
                    while (n <= partData.Count)
                    {
                        if (beats.TryGetValue(n, out var nextBeat)) currentBeat = nextBeat;
                        if (n >= key)
                        {
                            result = bar - 1;
                            break;
                        }
                        n += currentBeat.ToBarSizeInTick();
                        bar++;
                    }
                    // Stops at the first offending key, so later keys are not examined.
                    break;
                }
            }
            return result;
        }
    }
}
