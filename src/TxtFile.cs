using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solrivik
{
    /// <summary>
    /// Text song format: the score as one "MML@...;" line, the same text that Copy puts on the
    /// clipboard for several parts. Only notes, volumes and tempos are kept; the loaded score
    /// gets 4/4 from tick 0, as an imported MML does.
    /// </summary>
    public class TxtFile
    {
        public Score Score = new Score();

        /// <summary>
        /// Reads "MML@" or "MMLEVENT@" text. Parse errors are thrown with their message. Every
        /// part is a black chord part, since the text holds no colour, and without tempos the
        /// score gets 120 from tick 0.
        /// </summary>
        public static TxtFile Load(string file)
        {
            var txt = new TxtFile();
            txt.Score.Parts = Mml.Parse(File.ReadAllText(file), out var tempos);
            txt.Score.Tempos = tempos ?? new SortedDictionary<int, int>() { { 0, 120 } };
            txt.Score.Beats.Add(0, new Beat() { Numerator = Numerator._4, Denominator = Denominator._4 });
            return txt;
        }

        /// <summary>
        /// Writes all parts as MML, replacing any existing file. The score's tempos go on the
        /// first part only, which is the part Parse reads them from.
        /// </summary>
        public void Save(string file)
        {
            var tempos = Score.Parts.Select((part, i) => i == 0 ? Score.Tempos : new SortedDictionary<int, int>()).ToList();
            File.WriteAllText(file, Mml.ToMml(Score.Parts, tempos));
        }
    }
}
