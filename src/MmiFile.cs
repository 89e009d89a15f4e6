/*
 * Writes a score to a line-based text file of sections and key=value lines, and reads one back
 * into a new Score. Save emits a fixed header, then one block of lines per generated track, then
 * optional marker and time-signature sections. Load locates the first "[mml-score]" line and reads
 * the header and track blocks by position, so it depends on lines coming in the order Save writes
 * them. It then scans for the marker and time-signature sections. Instrument names and program
 * numbers are converted by two lookup tables, and both choose their table from the global
 * SourceMode setting at the moment they are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solrivik
{
    /// <summary>
    /// Holds one Score, which Save serialises and Load fills. Save can run on an instance made by
    /// Load or on one whose Score was filled elsewhere.
    /// </summary>
    public class MmiFile
    {

        /// <summary>
        /// Overwrites the file with the header, one block per generated track, and the optional
        /// marker and time-signature sections, in that order, because Load reads the header and
        /// track blocks by position. Score.Beats must hold at least one entry, since the time line
        /// reads its first entry.
        /// </summary>
        public void Save(string file)
        {
            // Disposing the writer at the end of the using block flushes and closes the file. An
            // exception part-way through leaves a partly written file.
            using (StreamWriter stream = new StreamWriter(file))
            {
                // Load finds this header and then skips the next three lines without reading them.
                // The version, title and author lines must therefore stay exactly three lines and
                // stay in this place.
                stream.WriteLine("[mml-score]");
                stream.WriteLine("version=1");
                // Title and author are always written empty, and Load ignores whatever is on these
                // lines.
                stream.WriteLine("title=");
                stream.WriteLine("author=");
                // The first beat entry becomes the base time signature, and Load stores it at
                // measure 0. For example, a numerator of 3 and a denominator of 4 write
                // "time=3/4". The casts turn the Numerator and Denominator values into the
                // integers that Load parses back. First() throws on an empty Beats collection.
                stream.WriteLine("time=" + ((int)Score.Beats.First().Value.Numerator).ToString() + "/" + ((int)Score.Beats.First().Value.Denominator).ToString());
                // Tempos are written as measureTtempo pairs joined by commas on a single line. For
                // example, {0:120, 16:90} gives "tempo=0T120,16T90". Load splits on ',' and then
                // on 'T', so neither number may contain those characters.
                stream.Write("tempo=");
                var tempos = Score.Tempos.ToList();
                for (int i = 0; i < tempos.Count; i++)
                {
                    stream.Write(tempos[i].Key.ToString() + "T" + tempos[i].Value.ToString());
                    // The comma goes only between entries, never after the last one. With no
                    // tempos the line is just "tempo=".
                    if (i + 1 < tempos.Count)
                    {
                        stream.Write(",");
                    }
                }
                // Ends the tempo line even when nothing was written after "tempo=", so the next
                // line starts cleanly.
                stream.WriteLine();

                // Each generated track becomes a block of five lines: mml-track, name, program,
                // songProgram and panpot, followed by visible. Load expects that order.
                var tracks = Track.Generate(Score);
                foreach (var track in tracks)
                {
                    string mml = "";
                    // Without a chorus, three parts are converted; otherwise a fourth is added.
                    // Load relies on this count: exactly four parsed parts make the fourth a
                    // chorus. Each part gets its own empty dictionary, so the second list always
                    // has the same length as the parts list.
                    if (track.Chorus == null)
                    {
                        mml = Mml.ToMml(new List<Part>() { track.Melody, track.Chord1, track.Chord2 }, new List<System.Collections.Generic.SortedDictionary<int, int>>() {
                            new System.Collections.Generic.SortedDictionary<int, int>(), new System.Collections.Generic.SortedDictionary<int, int>(), new System.Collections.Generic.SortedDictionary<int, int>()
                                           },false);
                    }
                    else
                    {
                        mml = Mml.ToMml(new List<Part>() { track.Melody, track.Chord1, track.Chord2, track.Chorus }, new List<System.Collections.Generic.SortedDictionary<int, int>>() {
                            new System.Collections.Generic.SortedDictionary<int, int>(), new System.Collections.Generic.SortedDictionary<int, int>(), new System.Collections.Generic.SortedDictionary<int, int>(), new System.Collections.Generic.SortedDictionary<int, int>()
                                           },false);
                    }
                    // Load splits this line on '=' and requires exactly two pieces. The MML text
                    // therefore must not contain '='.
                    stream.WriteLine("mml-track=" + mml);

                    // The name is the localized "Track" text followed by "/" and the name of each
                    // part that is present. For example, with only a melody named A it is
                    // "Track/A" in the current language.
                    string name = Resources.Get("Track");
                    if (track.Melody != null)
                        name += "/" + track.Melody.Name;
                    if (track.Chord1 != null)
                        name += "/" + track.Chord1.Name;
                    if (track.Chord2 != null)
                        name += "/" + track.Chord2.Name;
                    if (track.Chorus != null)
                        name += "/" + track.Chorus.Name;
                    stream.WriteLine("name=" + name);

                    // Only one program number is written for melody and both chords. The last
                    // non-null of Melody, Chord1 and Chord2 decides it, so Chord2 wins over Chord1
                    // and Chord1 over Melody.
                    stream.Write("program=");
                    // This is the fallback when none of the three parts exists. "Piano" maps to
                    // "21" in Wave mode, and falls to the default "21" in the other mode.
                    string instrument = "Piano";
                    if (track.Melody != null)
                    {
                        instrument = track.Melody.Instrument;
                    }
                    if (track.Chord1 != null)
                    {
                        instrument = track.Chord1.Instrument;
                    }
                    if (track.Chord2 != null)
                    {
                        instrument = track.Chord2.Instrument;
                    }
                    // The number comes from the table for the current SourceMode. Unknown names
                    // write "21".
                    stream.WriteLine(InstrumentNameToNumber(instrument));

                    // The chorus instrument is written separately. -1 marks "no chorus". When Load
                    // reads -1 it only hits the default of NumberToInstrumentName, and with fewer
                    // than four parts the result is not assigned to anything.
                    if (track.Chorus != null)
                    {
                        stream.Write("songProgram=");
                        stream.WriteLine(InstrumentNameToNumber(track.Chorus.Instrument));
                    }
                    else
                    {
                        stream.WriteLine("songProgram=-1");
                    }

                    // Panpot and visibility are always written as these constants. Load skips the
                    // panpot line without reading it and steps past a visible line if one is
                    // there.
                    stream.WriteLine("panpot=64");
                    stream.WriteLine("visible=true");
                }

                // The marker section is written only when there is at least one comment. Load
                // treats a missing section as having no comments.
                if (Score.Comments.Count >= 1)
                {
                    stream.WriteLine("[marker]");
                    foreach (var comment in Score.Comments)
                    {
                        // Each comment becomes measure=text. Load requires exactly one '=' per
                        // line, so comment text containing '=' cannot be read back.
                        stream.WriteLine(comment.Key.ToString() + "=" + comment.Value);
                    }
                }

                // Entry 0 was already written as the time= header, so this section starts at index
                // 1 and appears only when there are two or more entries. For example, beats at
                // measures 0 and 8 write one line, "8=6/8".
                if (Score.Beats.Count >= 2)
                {
                    stream.WriteLine("[time-signature]");
                    var beats = Score.Beats.ToList();
                    for (int i = 1; i < beats.Count; i++)
                    {
                        stream.WriteLine(beats[i].Key.ToString() + "=" + ((int)beats[i].Value.Numerator).ToString() + "/" + ((int)beats[i].Value.Denominator).ToString());
                    }
                }

            }
        }

        /// <summary>
        /// Converts an instrument name into the program number text written to the file. The match
        /// is an exact, case-sensitive string comparison. Any name not listed returns "21", so the
        /// method never fails.
        /// </summary>
        private static string InstrumentNameToNumber(string name)
        {
            // The setting is read on every call. The same name can give different numbers
            // depending on the mode at save time.
            if (MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
            {
                // Wave-mode table. For most names NumberToInstrumentName gives the same name back,
                // for example "Harp" gives "24" and 24 gives "Harp".
                switch (name)
                {
                    case "Lute":
                        return "0";
                    case "Ukulele":
                        return "1";
                    case "Mandolin":
                        return "2";
                    case "Recorder":
                        return "3";
                    case "Pipe":
                        return "4";
                    case "Flute":
                        return "5";
                    case "Oboe":
                        return "6";
                    case "Tuba":
                        return "18";
                    case "Lyra":
                        return "19";
                    case "electricguitar":
                        return "20";
                    case "Piano":
                        return "21";
                    case "Viollin_vt":
                        return "22";
                    case "Cello":
                        return "23";
                    case "Viollin_long":
                        return "25";
                    case "Cello_Marcato":
                        return "26";
                    case "Chime":
                        return "77";
                    case "Lute (1)":
                        return "50";
                    case "Ukulele (1)":
                        return "51";
                    case "Mandolin (1)":
                        return "52";
                    case "Harp":
                        return "24";
                    case "Flute (1)":
                        return "55";
                    case "Whistle_Nonvib":
                        return "56";
                    case "song":
                        return "110";
                    case "song (1)":
                        return "100";
                    case "song (2)":
                        return "92";
                    case "song (3)":
                        return "91";
                    case "song (4)":
                        return "90";
                    case "song (5)":
                        return "93";
                    case "song (6)":
                        return "94";
                    case "song (7)":
                        return "80";
                    case "song (8)":
                        return "81";
                    case "song (9)":
                        return "82";
                    case "song (10)":
                        return "83";
                    case "song (11)":
                        return "84";
                    case "song (12)":
                        return "120";
                    case "song (13)":
                        return "121";
                    case "Bottle_C":
                        return "7";
                    case "Bottle_D":
                        return "8";
                    case "Bottle_E":
                        return "9";
                    case "Bottle_F":
                        return "10";
                    case "Bottle_G":
                        return "11";
                    case "Bottle_A":
                        return "13";
                    case "Bottle_B":
                        return "12";
                    case "snare_c3":
                        return "21";
                    case "snare_1":
                        return "67";
                    case "bassdrum":
                        return "66";
                    case "cymbal":
                        return "68";
                    case "Handbell_C3":
                        return "69";
                    case "Handbell_D3":
                        return "70";
                    case "Handbell_E3":
                        return "71";
                    case "Handbell_F3":
                        return "72";
                    case "Handbell_G3":
                        return "73";
                    case "Handbell_A3":
                        return "74";
                    case "Handbell_B3":
                        return "75";
                    case "Handbell_C4":
                        return "76";
                    case "Drum":
                        return "27";
                    // Unlisted names, including any name from the other mode's table, fall back to
                    // "21".
                    default:
                        return "21";
                }
            }
            else
            {
                // Non-Wave table. Many names share one number, so the conversion loses detail on a
                // round trip: "Viola" writes "22", and 22 reads back as "Violin".
                switch (name)
                {
                    case "Acostic Grand Piano":
                        return "21";
                    case "Bright Acostic Piano":
                        return "21";
                    case "Electric Grand Piano":
                        return "21";
                    case "Honky-Tonk Piano":
                        return "21";
                    case "Electric Piano 1":
                        return "21";
                    case "Electric Piano 2":
                        return "21";
                    case "Harpsicord":
                        return "21";
                    case "Clavi":
                        return "21";
                    case "Celesta":
                        return "77";
                    case "Glockenspiel":
                        return "77";
                    case "Music Box":
                        return "77";
                    case "Vibraphone":
                        return "77";
                    case "Marimba":
                        return "77";
                    case "Xylophone":
                        return "77";
                    case "Tubular Bells":
                        return "77";
                    case "Dulcimer":
                        return "0";
                    case "Drawber Organ":
                        return "6";
                    case "Percussive Organ":
                        return "6";
                    case "Rock Organ":
                        return "6";
                    case "Church Organ":
                        return "55";
                    case "Reed Organ":
                        return "6";
                    case "Accordion":
                        return "6";
                    case "Harmonica":
                        return "5";
                    case "Tango Accordion":
                        return "6";
                    case "Acostic Guitar (nylon)":
                        return "0";
                    case "Acostic Guitar (steel)":
                        return "2";
                    case "Electric Guitar (jazz)":
                        return "20";
                    case "Electric Guitar (clean)":
                        return "20";
                    case "Electric Guitar (muted)":
                        return "20";
                    case "Overdriven Guitar":
                        return "20";
                    case "Distortion Guitar":
                        return "20";
                    case "Guitar Harmonics":
                        return "20";
                    case "Acosic Bass":
                        return "2";
                    case "Electric Bass (finger)":
                        return "2";
                    case "Electric Bass (pick)":
                        return "2";
                    case "Fretless Bass":
                        return "2";
                    case "Slap Bass 1":
                        return "2";
                    case "Slap Bass 2":
                        return "2";
                    case "Synth Bass 1":
                        return "2";
                    case "Synth Bass 2":
                        return "2";
                    case "Violin":
                        return "22";
                    case "Viola":
                        return "22";
                    case "Cello":
                        return "23";
                    case "Contrabass":
                        return "23";
                    case "Tremoro Strings":
                        return "22";
                    case "Pizzicato Strings":
                        return "22";
                    case "Orchestral Harp":
                        return "24";
                    case "Timpani":
                        return "23";
                    case "String Ensamble 1":
                        return "22";
                    case "String Ensamble 2":
                        return "22";
                    case "Synth Strings 1":
                        return "22";
                    case "Synth Strings 2":
                        return "22";
                    case "Choir Aahs":
                        return "110";
                    case "Voice Oohs":
                        return "110";
                    case "Synth Voice":
                        return "110";
                    case "Orchestra Hit":
                        return "22";
                    case "Trumpet":
                        return "18";
                    case "Trombone":
                        return "18";
                    case "Tuba":
                        return "18";
                    case "Muted Trumpet":
                        return "18";
                    case "French Horn":
                        return "18";
                    case "Brass Section":
                        return "18";
                    case "Synth Brass 1":
                        return "18";
                    case "Synth Brass 2":
                        return "18";
                    case "Soprano Sax":
                        return "18";
                    case "Alto Sax":
                        return "18";
                    case "Tenor Sax":
                        return "18";
                    case "Baritone Sax":
                        return "18";
                    case "Oboe":
                        return "6";
                    case "English Horn":
                        return "18";
                    case "Bassoon":
                        return "18";
                    case "Clarinet":
                        return "6";
                    case "Piccolo":
                        return "5";
                    case "Flute":
                        return "5";
                    case "Recorder":
                        return "5";
                    case "Pan Flute":
                        return "5";
                    case "Bottle Blow":
                        return "55";
                    case "Shakuhachi":
                        return "4";
                    case "Whistle":
                        return "56";
                    case "Ocarina":
                        return "56";
                    case "Lead 1 (square)":
                        return "5";
                    case "Lead 2 (sawtooth)":
                        return "5";
                    case "Lead 3 (caliope)":
                        return "5";
                    case "Lead 4 (chiff)":
                        return "5";
                    case "Lead 5 (charang)":
                        return "5";
                    case "Lead 6 (voice)":
                        return "5";
                    case "Lead 7 (fifth)":
                        return "5";
                    case "Lead 8 (bass+lead)":
                        return "5";
                    case "Pad 1 (new age)":
                        return "5";
                    case "Pad 2 (warm)":
                        return "5";
                    case "Pad 3 (polysynth)":
                        return "5";
                    case "Pad 4 (choir)":
                        return "5";
                    case "Pad 5 (bowed)":
                        return "5";
                    case "Pad 6 (metalic)":
                        return "5";
                    case "Pad 7 (halo)":
                        return "5";
                    case "Pad 8 (sweep)":
                        return "5";
                    case "FX (rain)":
                        return "5";
                    case "FX (soundtrack)":
                        return "5";
                    case "FX (crystal)":
                        return "5";
                    case "FX (atmosphere)":
                        return "5";
                    case "FX (brightness)":
                        return "5";
                    case "FX (goblins)":
                        return "5";
                    case "FX (echoes)":
                        return "5";
                    case "FX (sci-fi)":
                        return "5";
                    case "Sitar":
                        return "0";
                    case "Banjo":
                        return "1";
                    case "Shamisen":
                        return "2";
                    case "Koto":
                        return "19";
                    case "Kalimba":
                        return "77";
                    case "Bagpipe":
                        return "4";
                    case "Fiddle":
                        return "25";
                    case "Shanai":
                        return "6";
                    case "Tinkle Bell":
                        return "4";
                    case "Agogo":
                        return "5";
                    case "Stell Drums":
                        return "27";
                    case "Woodblock":
                        return "27";
                    case "Taiko Drum":
                        return "66";
                    case "Melodic Tom":
                        return "67";
                    case "Synth Drum":
                        return "27";
                    case "Reverse Cymbal":
                        return "68";
                    case "Guitar Fret Noise":
                        return "5";
                    case "Breath Noise":
                        return "5";
                    case "Seashore":
                        return "5";
                    case "Bird Tweet":
                        return "5";
                    case "Telephone Ring":
                        return "5";
                    case "Helicopter":
                        return "5";
                    case "Applause":
                        return "5";
                    case "Gunshot":
                        return "5";
                    default:
                        // Names not found in this table, including Wave-mode names such as "Lute",
                        // also give "21".
                        return "21";
                }
            }
        }

        /// <summary>
        /// Builds a new MmiFile from the text file. Only the first "[mml-score]" block is read,
        /// because after its track blocks the section scan consumes every remaining line. Any
        /// structural mismatch throws an Exception carrying the localized "FileBroken" text. A file
        /// with no header still returns a score whose only content is the default tempo.
        /// </summary>
        public static MmiFile Load(string file)
        {
            // The new instance's Score is created empty by the field initializer, so the code
            // below can add to its collections directly.
            MmiFile nmmsFile = new MmiFile();
            // Reads the whole file at once. Every later step works by index into this array.
            string[] lines = File.ReadAllLines(file);
            // There is no increment in the loop header. Each branch advances i itself, and once a
            // block has been read, i has reached the end, which stops the loop.
            for (int i = 0; i < lines.Length;)
            {

                // Lines before the header are ignored. StartsWith means trailing text after
                // "[mml-score]" is still accepted.
                if (!lines[i].StartsWith("[mml-score]"))
                {
                    i += 1;
                    continue;
                }
                // Moves past the header, version, title and author lines without reading them,
                // checking bounds each time, so that i lands on the time line. The time line is
                // expected in fourth position after the header, regardless of its key.
                i += 1;
                if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));
                i += 1;
                if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));
                i += 1;
                if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));
                i += 1;
                if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));

                // The key is not checked; only the value after '=' matters. For example,
                // "time=3/4" gives numerator 3 and denominator 4. A missing '/', a third field or
                // a non-integer throws.
                string[] kv = lines[i++].Split('=');
                if (kv.Length != 2) throw new Exception(Resources.Get("FileBroken"));
                string[] time = kv[1].Split('/');
                int numerator, denominator;
                if (time.Length != 2 || !int.TryParse(time[0], out numerator) || !int.TryParse(time[1], out denominator))
                {
                    throw new Exception(Resources.Get("FileBroken"));
                }
                // The parsed integers are cast straight into the Numerator and Denominator types
                // with no range check here.
                Beat beat = new Beat { Numerator = (Numerator)numerator, Denominator = (Denominator)denominator };

                // The header time signature always becomes the entry at measure 0. Save reads it
                // back as the first beat entry.
                nmmsFile.Score.Beats.Add(0, beat);

                // The tempo line is optional. If the next line does not start with "tempo=", i
                // stays put and the track loop examines that same line.
                if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));
                if (lines[i].StartsWith("tempo="))
                {
                    string line = lines[i++];
                    if (line == null) throw new Exception(Resources.Get("FileBroken"));
                    string[] kv4 = line.Split('=');
                    if (kv4.Length != 2) throw new Exception(Resources.Get("FileBroken"));
                    foreach (var s in kv4[1].Split(','))
                    {
                        // Empty pieces are skipped, so "tempo=" with nothing after it adds no
                        // tempos. Measure 0 is then filled with the default after parsing.
                        if (s != "")
                        {
                            // Each piece must be exactly measureTtempo. For example, "16T90" adds
                            // tempo 90 at measure 16, while "16T90T1" or "xT90" throws.
                            string[] measureAndTempo = s.Split('T');
                            int measure, tempo;
                            if (measureAndTempo.Length != 2 || !int.TryParse(measureAndTempo[0], out measure) || !int.TryParse(measureAndTempo[1], out tempo))
                            {
                                throw new Exception(Resources.Get("FileBroken"));
                            }

                            nmmsFile.Score.Tempos.Add(measure, tempo);
                        }
                    }
                }

                // Reads one track block per iteration and stops at the first line that is not an
                // mml-track line, or at the end of the file.
                while (true)
                {
                    if (i >= lines.Length) break;
                    // An optional "attackSongDelayCorrect=" line may precede a track. Its value is
                    // skipped without being read.
                    if (lines[i].StartsWith("attackSongDelayCorrect="))
                    {
                        i += 1;
                        if (i >= lines.Length) break;
                    }
                    if (!lines[i].StartsWith("mml-track=")) break;
                    // Exactly one '=' is allowed. MML text containing '=' throws instead of being
                    // read.
                    string[] kv5 = lines[i++].Split('=');
                    if (kv5.Length != 2) throw new Exception(Resources.Get("FileBroken"));
                    // The tempos parsed out of the MML are not merged into Score.Tempos. Only the
                    // tempo header line sets them.
                    List<Part> parts = Mml.Parse(kv5[1], out System.Collections.Generic.SortedDictionary<int, int> tempos);
                    // Each of the first three parts is typed Chord and given a newly generated
                    // color. The bounds checks let tracks with fewer parts through.
                    if (parts.Count >= 1)
                    {
                        parts[0].Type = PartType.Chord;
                        parts[0].Color = PartColor.Generate();
                    }
                    if (parts.Count >= 2)
                    {
                        parts[1].Type = PartType.Chord;
                        parts[1].Color = PartColor.Generate();
                    }
                    if (parts.Count >= 3)
                    {
                        parts[2].Type = PartType.Chord;
                        parts[2].Color = PartColor.Generate();
                    }
                    // Exactly four parts means the fourth is the chorus, matching Save's four-part
                    // layout. Five or more parts leave parts beyond the third with their parsed
                    // type and color.
                    if (parts.Count == 4)
                    {
                        parts[3].Type = PartType.Chorus;
                        parts[3].Color = PartColor.Generate();
                    }
                    // A name line must follow every mml-track line. Hitting the end of the file
                    // here throws rather than returning a partial track.
                    if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));

                    string[] kv6 = lines[i++].Split('=');
                    if (kv6.Length != 2) throw new Exception(Resources.Get("FileBroken"));
                    // The key is not checked. The value becomes the prefix of each part name,
                    // followed by the localized role name. For example, "T" gives "T/" plus the
                    // localized Melody text for the first part.
                    string trackName = kv6[1];
                    if (parts.Count >= 1)
                        parts[0].Name = trackName + "/" + Resources.Get("Melody");
                    if (parts.Count >= 2)
                        parts[1].Name = trackName + "/" + Resources.Get("Chord1");
                    if (parts.Count >= 3)
                        parts[2].Name = trackName + "/" + Resources.Get("Chord2");
                    if (parts.Count == 4)
                        parts[3].Name = trackName + "/" + Resources.Get("Chorus");
                    if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));

                    // The program number must parse as an integer. Its name is looked up in the
                    // table for the current SourceMode, not the mode the file was written in.
                    string[] kv7 = lines[i++].Split('=');
                    if (kv7.Length != 2 || !int.TryParse(kv7[1], out int program))
                    {
                        throw new Exception(Resources.Get("FileBroken"));
                    }
                    // One instrument is shared by the first three parts, mirroring Save writing a
                    // single program for them.
                    string instrument1 = NumberToInstrumentName(program);
                    if (parts.Count >= 1)
                        parts[0].Instrument = instrument1;
                    if (parts.Count >= 2)
                        parts[1].Instrument = instrument1;
                    if (parts.Count >= 3)
                        parts[2].Instrument = instrument1;
                    if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));

                    // The songProgram line is required even for tracks without a chorus. Save
                    // writes -1 in that case.
                    string[] kv8 = lines[i++].Split('=');
                    if (kv8.Length != 2 || !int.TryParse(kv8[1], out int songProgram))
                    {
                        throw new Exception(Resources.Get("FileBroken"));
                    }
                    // The chorus instrument is assigned only when a fourth part exists. A -1 value
                    // only reaches the lookup's default and is then discarded.
                    string instrument2 = NumberToInstrumentName(songProgram);
                    if (parts.Count >= 4)
                        parts[3].Instrument = instrument2;
                    if (i >= lines.Length) throw new Exception(Resources.Get("FileBroken"));

                    // Skips the panpot line without reading it, whatever it contains. The bounds
                    // check above guarantees that the line exists.
                    i += 1;
                    // The visible line is optional and ignored. Without it, the next line is
                    // examined as a possible attackSongDelayCorrect or mml-track line.
                    if (i < lines.Length && lines[i].StartsWith("visible="))
                    {
                        i += 1;
                    }

                    // Parts are appended in file order: each track's parts in melody, chord,
                    // chord, chorus order, then the next track's.
                    for (int q = 0; q < parts.Count; q++)
                    {
                        nmmsFile.Score.Parts.Add(parts[q]);
                    }
                }

                // Scans everything after the tracks for the two known section headers in any order
                // and skips all other lines. It keeps going until the file ends, which is what
                // makes the outer for loop stop.
                while (i < lines.Length)
                {
                    while (i < lines.Length && !lines[i].StartsWith("[marker]") && !lines[i].StartsWith("[time-signature]")) i++;
                    if (i >= lines.Length) break;
                    // Marker lines run until the next line starting with '[' or the end of the
                    // file.
                    if (lines[i].StartsWith("[marker]"))
                    {
                        i++;
                        while (i < lines.Length && !lines[i].StartsWith("["))
                        {
                            string line = lines[i++];
                            // Blank lines inside a section are ignored, but any other line without
                            // exactly one '=' or with a non-integer measure throws.
                            if (line == "") continue;
                            string[] kv9 = line.Split('=');
                            int measure;
                            if (kv9.Length != 2 || !int.TryParse(kv9[0], out measure))
                            {
                                throw new Exception(Resources.Get("FileBroken"));
                            }
                            // If a measure appears twice, the first comment is kept and later ones
                            // are dropped without an error.
                            if (!nmmsFile.Score.Comments.ContainsKey(measure))
                            {
                                nmmsFile.Score.Comments.Add(measure, kv9[1]);
                            }
                        }
                    }
                    else if (lines[i].StartsWith("[time-signature]"))
                    {
                        // Entries run until the next '[' line. Each must be
                        // measure=numerator/denominator, for example "8=6/8", and is added at that
                        // measure. Blank lines are skipped.
                        i++;
                        while (i < lines.Length && !lines[i].StartsWith("["))
                        {
                            string line = lines[i++];
                            if (line == "") continue;
                            string[] kv9 = line.Split('=');
                            int measure;
                            if (kv9.Length != 2 || !int.TryParse(kv9[0], out measure))
                            {
                                throw new Exception(Resources.Get("FileBroken"));
                            }
                            string[] signature = kv9[1].Split('/');
                            int signatureNumerator, signatureDenominator;
                            if (signature.Length != 2 || !int.TryParse(signature[0], out signatureNumerator) || !int.TryParse(signature[1], out signatureDenominator))
                            {
                                throw new Exception(Resources.Get("FileBroken"));
                            }
                            // Unlike markers, there is no duplicate check before adding here.
                            // Whether a repeated measure, or a measure 0 that repeats the header
                            // time, is accepted depends on the Beats collection's Add.
                            nmmsFile.Score.Beats.Add(measure, new Beat { Numerator = (Numerator)signatureNumerator, Denominator = (Denominator)signatureDenominator });
                        }
                    }
                }
                // Runs once per header block, after all parts and time signatures are in the
                // score, so it receives the complete set of parts and beat entries.
                BucketModel.CeilingPartsLengthToBarSize(nmmsFile.Score);
            }
            // Guarantees a tempo at measure 0 whether or not the file had one. For example,
            // "tempo=8T90" ends up as {0:120, 8:90}, and a file with no header gets just {0:120}.
            if (!nmmsFile.Score.Tempos.ContainsKey(0))
            {
                nmmsFile.Score.Tempos.Add(0, 120);
            }
            // The returned instance is ready to pass back to Save. Its Score holds the parsed
            // beats, tempos, parts and comments.
            return nmmsFile;
        }

        /// <summary>
        /// Reverse of InstrumentNameToNumber: turns a program number from the file into an
        /// instrument name using the table for the current SourceMode. Numbers not listed,
        /// including -1, return that table's default name, so the method never fails.
        /// </summary>
        private static string NumberToInstrumentName(int number)
        {
            // The mode is read at load time. The same file can therefore produce different
            // instrument names depending on the setting when it is opened.
            if (MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
            {
                // Wave-mode table. It lists names from InstrumentNameToNumber's Wave table, so
                // most Wave instruments survive a save and load unchanged, for example 24 gives
                // "Harp".
                switch (number)
                {
                    case 0:
                        return "Lute";
                    case 1:
                        return "Ukulele";
                    case 2:
                        return "Mandolin";
                    case 3:
                        return "Recorder";
                    case 4:
                        return "Pipe";
                    case 5:
                        return "Flute";
                    case 6:
                        return "Oboe";
                    case 18:
                        return "Tuba";
                    case 19:
                        return "Lyra";
                    case 20:
                        return "electricguitar";
                    case 21:
                        return "Piano";
                    case 22:
                        return "Viollin_vt";
                    case 23:
                        return "Cello";
                    case 25:
                        return "Viollin_long";
                    case 26:
                        return "Cello_Marcato";
                    case 77:
                        return "Chime";
                    case 50:
                        return "Lute (1)";
                    case 51:
                        return "Ukulele (1)";
                    case 52:
                        return "Mandolin (1)";
                    case 24:
                        return "Harp";
                    case 55:
                        return "Flute (1)";
                    case 56:
                        return "Whistle_Nonvib";
                    case 110:
                        return "song";
                    case 100:
                        return "song (1)";
                    case 92:
                        return "song (2)";
                    case 91:
                        return "song (3)";
                    case 90:
                        return "song (4)";
                    case 93:
                        return "song (5)";
                    case 94:
                        return "song (6)";
                    case 80:
                        return "song (7)";
                    case 81:
                        return "song (8)";
                    case 82:
                        return "song (9)";
                    case 83:
                        return "song (10)";
                    case 84:
                        return "song (11)";
                    case 120:
                        return "song (12)";
                    case 121:
                        return "song (13)";
                    case 7:
                        return "Bottle_C";
                    case 8:
                        return "Bottle_D";
                    case 9:
                        return "Bottle_E";
                    case 10:
                        return "Bottle_F";
                    case 11:
                        return "Bottle_G";
                    case 13:
                        return "Bottle_A";
                    case 12:
                        return "Bottle_B";
                    case 67:
                        return "snare_1";
                    case 66:
                        return "bassdrum";
                    case 68:
                        return "cymbal";
                    case 69:
                        return "Handbell_C3";
                    case 70:
                        return "Handbell_D3";
                    case 71:
                        return "Handbell_E3";
                    case 72:
                        return "Handbell_F3";
                    case 73:
                        return "Handbell_G3";
                    case 74:
                        return "Handbell_A3";
                    case 75:
                        return "Handbell_B3";
                    case 76:
                        return "Handbell_C4";
                    case 27:
                        return "Drum";
                    // The default is "Piano", which InstrumentNameToNumber in Wave mode writes
                    // back as "21".
                    default:
                        return "Piano";
                }
            }
            else
            {
                // Non-Wave table. It covers the numbers used by the Wave table and picks one
                // representative name for each, so a number always gives a name that exists in the
                // non-Wave name table.
                switch (number)
                {
                    // Several numbers share a name. 0 and 1 both give "Acostic Guitar (nylon)",
                    // which writes back as "0", so a 1 read in this mode is saved as 0.
                    case 0:
                        return "Acostic Guitar (nylon)";
                    case 1:
                        return "Acostic Guitar (nylon)";
                    case 2:
                        return "Acostic Guitar (steel)";
                    case 3:
                        return "Recorder";
                    case 4:
                        return "Shakuhachi";
                    case 5:
                        return "Flute";
                    case 6:
                        return "Oboe";
                    case 18:
                        return "Tuba";
                    case 19:
                        return "Honky-Tonk Piano";
                    case 20:
                        return "Electric Guitar (jazz)";
                    case 21:
                        return "Acostic Grand Piano";
                    case 22:
                        return "Violin";
                    case 23:
                        return "Cello";
                    case 25:
                        return "Violin";
                    case 26:
                        return "Cello";
                    case 77:
                        return "Xylophone";
                    case 50:
                        return "Acostic Guitar (nylon)";
                    case 51:
                        return "Acostic Guitar (nylon)";
                    case 52:
                        return "Acostic Guitar (steel)";
                    case 24:
                        return "Orchestral Harp";
                    case 55:
                        return "Flute";
                    case 56:
                        return "Whistle";
                    case 110:
                        return "Acostic Grand Piano";
                    case 100:
                        return "Acostic Grand Piano";
                    case 92:
                        return "Acostic Grand Piano";
                    case 91:
                        return "Acostic Grand Piano";
                    case 90:
                        return "Acostic Grand Piano";
                    case 93:
                        return "Acostic Grand Piano";
                    case 94:
                        return "Acostic Grand Piano";
                    case 80:
                        return "Acostic Grand Piano";
                    case 81:
                        return "Acostic Grand Piano";
                    case 82:
                        return "Acostic Grand Piano";
                    case 83:
                        return "Acostic Grand Piano";
                    case 84:
                        return "Acostic Grand Piano";
                    case 120:
                        return "Acostic Grand Piano";
                    case 121:
                        return "Acostic Grand Piano";
                    case 7:
                        return "Bottle Blow";
                    case 8:
                        return "Bottle Blow";
                    case 9:
                        return "Bottle Blow";
                    case 10:
                        return "Bottle Blow";
                    case 11:
                        return "Bottle Blow";
                    case 13:
                        return "Bottle Blow";
                    case 12:
                        return "Bottle Blow";
                    case 67:
                        return "Melodic Tom";
                    case 66:
                        return "Taiko Drum";
                    case 68:
                        return "Reverse Cymbal";
                    case 69:
                        return "Timpani";
                    case 70:
                        return "Timpani";
                    case 71:
                        return "Timpani";
                    case 72:
                        return "Timpani";
                    case 73:
                        return "Timpani";
                    case 74:
                        return "Timpani";
                    case 75:
                        return "Timpani";
                    case 76:
                        return "Timpani";
                    case 27:
                        return "Stell Drums";
                    default:
                        // Unknown numbers, including the -1 songProgram marker, become "Acostic
                        // Grand Piano", which writes back as "21".
                        return "Acostic Grand Piano";
                }
            }
        }

        /// <summary>
        /// Created eagerly so that Load can add to its collections at once. Save reads Beats,
        /// Tempos and Comments from it and builds tracks from it through Track.Generate.
        /// </summary>
        public Score Score = new Score();
    }
}
