/*
 * Stores the chord list in a text file and reads it back. Save writes a two-line header, then one
 * line per chord with a favorite flag, the name and the chord's tones as note names. Load starts
 * from the defaults of ChordSettingModel.SetInitialValue and appends each valid line as a base
 * chord. It then runs every chord through ChordExploder.Explode so its inversions and omissions
 * are rebuilt. Both methods swallow every exception, so a missing or unreadable file leaves the
 * defaults or a partial result with no error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solrivik
{
    public class ChordSettingFile
    {
        /// <summary>
        /// A relative path, so the file is read and written in the process's current directory.
        /// </summary>
        public const string FileName = "chords.wsg";

        public ChordSettingModel Content;

        /// <summary>
        /// Content must be set first; otherwise the loop throws and the error is swallowed like any
        /// other.
        /// </summary>
        public void Save()
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(FileName))
                {
                    sw.WriteLine("format"); // format GUARD
                    sw.WriteLine("2.0.0");  // format version

                    foreach (ExplodedChord chord in Content.Chords)
                    {
                        sw.Write(chord.Base.IsFavorite ?  "F" : "N"); // F = Favorite, N = Normal
                        sw.Write(",");
                        // A name holding a comma is written in quotes, so Load can join it again.
                        sw.Write(chord.Base.Name.Contains(',') ? "\"" + chord.Base.Name + "\"" : chord.Base.Name);
                        // The tones are written from key 0 upward, so the first tone is always C
                        // and Base.Root itself is not stored; Load reads that first tone back as
                        // the root. A favorite C7 is written as F,name,C,E,G,Bb.
                        foreach (int key in ToKeys(chord.Base.Distances, 0))
                        {
                            sw.Write(",");
                            // A key outside 0 to 11 writes an empty field, and Load then rejects
                            // the whole line.
                            switch (Pitch.ToRelativeKey(key))
                            {
                                case 0: sw.Write("C"); break;
                                case 1: sw.Write("Db"); break;
                                case 2: sw.Write("D"); break;
                                case 3: sw.Write("Eb"); break;
                                case 4: sw.Write("E"); break;
                                case 5: sw.Write("F"); break;
                                case 6: sw.Write("Gb"); break;
                                case 7: sw.Write("G"); break;
                                case 8: sw.Write("Ab"); break;
                                case 9: sw.Write("A"); break;
                                case 10: sw.Write("Bb"); break;
                                case 11: sw.Write("B"); break;
                            }
                        }
                        sw.WriteLine("");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a file object in every case. When the file is missing or its header differs, it
        /// holds the defaults; otherwise it holds the defaults plus every line that parses.
        /// </summary>
        public static ChordSettingFile Load(string file = ChordSettingFile.FileName)
        {
            ChordSettingFile settingFile = new ChordSettingFile();

            settingFile.Content = new ChordSettingModel();
            settingFile.Content.SetInitialValue();

            try
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    // These early returns also skip the Explode pass below, so the defaults come
                    // back as SetInitialValue left them.
                    if (sr.ReadLine() != "format") { return settingFile; } // format GUARD
                    if (sr.ReadLine() != "2.0.0") { return settingFile; } // format version

                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] values = line.Split(',');
                        // A quoted name (see Save) was split at its own commas: its pieces are
                        // joined again, without the quotes.
                        int close = values.Length > 2 && values[1].StartsWith('"') ? Array.FindIndex(values, 2, v => v.EndsWith('"')) : -1;
                        // For F,"a,b",C,E,G the split gives F, "a, b", C, E and G, with close at
                        // 2, so the rebuilt values are F, a,b, C, E and G. If no later piece ends
                        // with a quote, close is -1 and the pieces stay as split.
                        if (close > 0) values = [values[0], string.Join(",", values[1..(close + 1)])[1..^1], .. values[(close + 1)..]];
                        // A line needs a flag, a name and at least two tones; shorter lines are
                        // skipped.
                        if (values.Length >= 4)
                        {
                            // Any flag other than f or F counts as not favorite.
                            bool favorite = values[0].ToLower() == "f";
                            string name = values[1];

                            List<int> pitches = new List<int>();
                            for (int n = 2; n < values.Length; n++)
                            {
                                // Matching ignores case. A token that is not a note name adds
                                // nothing, which the count check below catches.
                                switch (values[n].ToLower())
                                {
                                    case "c": pitches.Add(0); break;
                                    case "db": pitches.Add(1); break;
                                    case "d": pitches.Add(2); break;
                                    case "eb": pitches.Add(3); break;
                                    case "e": pitches.Add(4); break;
                                    case "f": pitches.Add(5); break;
                                    case "gb": pitches.Add(6); break;
                                    case "g": pitches.Add(7); break;
                                    case "ab": pitches.Add(8); break;
                                    case "a": pitches.Add(9); break;
                                    case "bb": pitches.Add(10); break;
                                    case "b": pitches.Add(11); break;
                                }
                            }

                            // Every token after the name must be a note, or the whole line is
                            // dropped.
                            if (pitches.Count == (values.Length - 2))
                            {
                                // The first tone written becomes the root, and the order of the
                                // rest sets the distances through the local ToDistances.
                                settingFile.Content.Chords.Add(new ExplodedChord
                                {
                                    Base = new Chord
                                    {
                                        IsFavorite = favorite,
                                        Name = name,
                                        InversionNth = 0,
                                        Root = pitches.First(),
                                        Distances = ToDistances(pitches)
                                    }
                                });
                            }
                        }
                    }
                }

                // Runs over the whole list, defaults included, and replaces each entry with a
                // fresh explosion of its Base; the entries added above held only a Base.
                for (int index = 0; index < settingFile.Content.Chords.Count; index++)
                {
                    settingFile.Content.Chords[index] = ChordExploder.Explode(settingFile.Content.Chords[index].Base);
                }
            }
            catch
            {
            }

            return settingFile;
        }

        /// <summary>
        /// Unlike ChordExploder.ToDistances, the pitches keep their written order: each is raised
        /// by octaves above the one before, so a chord wider than an octave comes back whole.
        /// </summary>
        private static List<int> ToDistances(List<int> keys)
        {
            List<int> distances = new List<int>();

            // For C, E, G, D the keys [0,4,7,2] give distances [4,3,7] if ToUpperOctave adds 12,
            // because D is lifted until it is above G. A repeated tone is lifted too, which gives
            // a gap of an octave.
            int before = keys.First();
            for (int n = 1; n < keys.Count; n++)
            {
                int current = keys[n];
                while (current <= before) current = Pitch.ToUpperOctave(current);
                int d = current - before;
                distances.Add(d);
                before = current;
            }

            return distances;
        }

        /// <summary>
        /// Same conversion as ChordExploder.ToKeys: each key is the previous key plus the next
        /// distance, passed through Pitch.ToRelativeKey, starting from root.
        /// </summary>
        private static List<int> ToKeys(List<int> distances, int root)
        {
            List<int> keys = new List<int> { root };
            foreach (int d in distances)
            {
                keys.Add(Pitch.ToRelativeKey(keys.Last() + d));
            }
            return keys;
        }
    }
}
