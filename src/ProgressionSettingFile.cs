/*
 * Reads and writes chord progressions as a line-based text file. Save writes a two-line format
 * header, then for each progression a tag line, its name and its chord count. Each chord gets a
 * tag line, its name and one comma-separated line of note names. Load starts from the model's
 * initial values, checks the header and rebuilds each chord's root and distances from those note
 * names. It stops quietly at the first missing line or exception. Only pitch classes are stored,
 * so octaves are rebuilt on load.
 */
using System.Collections.Generic;
using System.IO;

namespace Solrivik
{
    public class ProgressionSettingFile
    {
        #region Save

        /// <summary>
        /// A relative path, so the file is resolved against the process's current directory.
        /// </summary>
        public const string FileName = "progressions.wsg";

        public ProgressionSettingModel Content;

        public void Save()
        {
            // An I/O or data error reaches the caller, which reports it; the file may then be
            // partial or untouched.
            using (var wr = new StreamWriter(FileName))
            {
                // Format
                wr.WriteLine("format");
                wr.WriteLine("2.0.0");

                // Content
                foreach (var prog in Content.Progressions)
                {
                    wr.WriteLine("progression");
                    wr.WriteLine(prog.Name);
                    // Load reads this count to know how many chord blocks follow.
                    wr.WriteLine(prog.Chords.Count);
                    foreach (var chord in prog.Chords)
                    {
                        wr.WriteLine("chord");
                        wr.WriteLine(chord.Name);

                        int key;
                        // The root is written as a pitch-class name only, so its octave is lost;
                        // the default branch can't be reached since ToRelativeKey returns 0 to 11.
                        switch (Pitch.ToRelativeKey(chord.Root))
                        {
                            case 0: wr.Write("C"); break;
                            case 1: wr.Write("Db"); break;
                            case 2: wr.Write("D"); break;
                            case 3: wr.Write("Eb"); break;
                            case 4: wr.Write("E"); break;
                            case 5: wr.Write("F"); break;
                            case 6: wr.Write("Gb"); break;
                            case 7: wr.Write("G"); break;
                            case 8: wr.Write("Ab"); break;
                            case 9: wr.Write("A"); break;
                            case 10: wr.Write("Bb"); break;
                            case 11: wr.Write("B"); break;
                            default: continue;
                        }
                        key = chord.Root;
                        foreach (var distance in chord.Distances)
                        {
                            // Each distance is applied to the previous note, which is then lifted
                            // by octaves until it is above that note; e.g. root 48 with distances
                            // 4 and 3 writes "C,E,G". A distance of 0 and a distance of 12 both
                            // write the same name again.
                            int key2 = key + distance;
                            while (key2 <= key)
                                key2 = Pitch.ToUpperOctave(key2);
                            switch (Pitch.ToRelativeKey(key2))
                            {
                                case 0: wr.Write(",C"); break;
                                case 1: wr.Write(",Db"); break;
                                case 2: wr.Write(",D"); break;
                                case 3: wr.Write(",Eb"); break;
                                case 4: wr.Write(",E"); break;
                                case 5: wr.Write(",F"); break;
                                case 6: wr.Write(",Gb"); break;
                                case 7: wr.Write(",G"); break;
                                case 8: wr.Write(",Ab"); break;
                                case 9: wr.Write(",A"); break;
                                case 10: wr.Write(",Bb"); break;
                                case 11: wr.Write(",B"); break;
                                default: continue;
                            }
                            // The next distance builds on this lifted note, not on the unlifted
                            // sum.
                            key = key2;
                        }
                        wr.WriteLine();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Exceptions inside the try, such as a missing file, are swallowed, and the progressions
        /// read so far are returned.
        /// </summary>
        public static ProgressionSettingFile Load(string file = FileName)
        {
            var setting = new ProgressionSettingFile { Content = new ProgressionSettingModel() };
            // Loaded progressions are added after whatever SetInitialValue puts in Content, and a
            // wrong header returns only that.
            setting.Content.SetInitialValue();
            try
            {
                using (var sr = new StreamReader(file))
                {
                    string line;
                    // Format
                    if ((line = sr.ReadLine()) != "format")
                        return setting;
                    if ((line = sr.ReadLine()) != "2.0.0")
                        return setting;

                    // Content
                    while ((line = sr.ReadLine()) != null) // PROGRESSION tag
                    {
                        string name = sr.ReadLine();
                        if (name == null) return setting; // Name
                        string strCount;
                        if ((strCount = sr.ReadLine()) == null) return setting; // CHORD count
                        int count;
                        // A count that is not an integer stops loading; a negative count adds a
                        // progression with no chords.
                        if (!int.TryParse(strCount, out count)) return setting; // CHORD count

                        var chords = new List<Chord>();   // CHORDs
                        // A progression is added only after all its chords are read, so a file cut
                        // off mid-progression drops that progression.
                        for (int chordCount = 0; chordCount < count; chordCount++)
                        {
                            if ((line = sr.ReadLine()) == null) return setting; // CHORD tag
                            string chordName = sr.ReadLine();
                            if (chordName == null) return setting; // CHORD Name
                            string strDistances = sr.ReadLine();
                            if (strDistances == null) return setting; // CHORD Distances

                            var distanceStrings = strDistances.Split(',');
                            // An empty line ends loading; a root alone, as Save writes a chord with
                            // no distances, is a chord with no distances.
                            if (strDistances.Length == 0) return setting; // Distances
                            int root = 48; // For backward compatibility
                            // The root is always rebuilt in keys 48 to 59, whatever octave it had
                            // when saved. Names match without regard to case but are not trimmed.
                            switch (distanceStrings[0].ToLower())
                            {
                                case "c": break;
                                case "db": root += 1; break;
                                case "d": root += 2; break;
                                case "eb": root += 3; break;
                                case "e": root += 4; break;
                                case "f": root += 5; break;
                                case "gb": root += 6; break;
                                case "g": root += 7; break;
                                case "ab": root += 8; break;
                                case "a": root += 9; break;
                                case "bb": root += 10; break;
                                case "b": root += 11; break;
                                // An unknown root name skips this chord; its three lines are
                                // already read, so the next chord block still lines up.
                                default: continue;
                            }
                            var distances = new List<int>();
                            int key = root;
                            for (int i = 1; i < distanceStrings.Length; i++)
                            {
                                // Each note is rebuilt in 48 to 59 and then lifted above the
                                // previous note, so every stored distance is 1 to 12; e.g. "G,C"
                                // gives root 55 and C lifted from 48 to 60, a distance of 5. A
                                // saved distance of 14 loads back as 2.
                                int key2 = 48;
                                switch (distanceStrings[i].ToLower())
                                {
                                    case "c": break;
                                    case "db": key2++; break;
                                    case "d": key2 += 2; break;
                                    case "eb": key2 += 3; break;
                                    case "e": key2 += 4; break;
                                    case "f": key2 += 5; break;
                                    case "gb": key2 += 6; break;
                                    case "g": key2 += 7; break;
                                    case "ab": key2 += 8; break;
                                    case "a": key2 += 9; break;
                                    case "bb": key2 += 10; break;
                                    case "b": key2 += 11; break;
                                    // An unknown note name is skipped, and the previous note stays
                                    // the reference.
                                    default: continue;
                                }
                                while (key2 <= key) key2 = Pitch.ToUpperOctave(key2);
                                distances.Add(key2 - key);
                                key = key2;
                            }

                            chords.Add(new Chord
                            {
                                Name = chordName,
                                Root = root,
                                Distances = distances,
                            });
                        }
                        setting.Content.Progressions.Add(new ChordProgression
                        {
                            Name = name,
                            Chords = chords,
                        });
                    }
                }
            }
            catch { }
            return setting;
        }
    }
}
