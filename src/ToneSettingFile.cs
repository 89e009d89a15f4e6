using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Solrivik
{
    public class ToneSettingFile
    {
        /// <summary>
        /// A relative path, so the file is resolved against the current working directory, beside
        /// chords.wsg and progressions.wsg.
        /// </summary>
        public const string FileName = "tone.wsg";

        public InternalSoundSettingModel Content = default!;

        /// <summary>
        /// Writes the header, then one ratio a line: the overtone ratios, then the decay ratios.
        /// Any write failure is swallowed, as in the other setting files.
        /// </summary>
        public void Save()
        {
            try
            {
                using (var sw = new StreamWriter(FileName))
                {
                    sw.WriteLine("format");
                    sw.WriteLine("2.0.0");

                    foreach (var ratio in Content.OvertoneRatios)
                    {
                        sw.WriteLine(ratio.ToString(CultureInfo.InvariantCulture));
                    }
                    foreach (var ratio in Content.DecayRatios)
                    {
                        sw.WriteLine(ratio.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The file must hold the header and as many ratios as the defaults have (10 overtones and
        /// 21 decays, which InternalSoundSettingWindow edits by index); otherwise, or when the
        /// file is missing or unreadable, the defaults are returned whole.
        /// </summary>
        public static ToneSettingFile Load(string file = FileName)
        {
            var setting = new ToneSettingFile { Content = new InternalSoundSettingModel() };
            setting.Content.SetInitialValue();

            try
            {
                using (var sr = new StreamReader(file))
                {
                    if (sr.ReadLine() != "format") { return setting; } // format GUARD
                    if (sr.ReadLine() != "2.0.0") { return setting; } // format version

                    var overtones = ReadRatios(sr, setting.Content.OvertoneRatios.Count);
                    var decays = ReadRatios(sr, setting.Content.DecayRatios.Count);
                    if (overtones != null && decays != null)
                    {
                        setting.Content.OvertoneRatios = overtones;
                        setting.Content.DecayRatios = decays;
                    }
                }
            }
            catch
            {
            }

            return setting;
        }

        /// <summary>
        /// Reads count lines of ratios; null when a line is missing or is not a number.
        /// </summary>
        private static List<double>? ReadRatios(StreamReader sr, int count)
        {
            var ratios = new List<double>();
            for (var n = 0; n < count; n++)
            {
                if (!double.TryParse(sr.ReadLine(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio))
                {
                    return null;
                }
                ratios.Add(ratio);
            }
            return ratios;
        }
    }
}
