/*
 * Loads and saves a score and its export track list in a line-based text format. Load reads a
 * label line before each value or section, checking only that the line exists, then reads counts
 * followed by that many comma-separated records. It accepts versions 1.0.0, 1.0.1, 2.0.0 and
 * 2.1.0, reading only the sections each version has and keeping defaults for the rest. Save always
 * writes version 2.1.0 with every section, in the order Load expects. Any missing line or
 * unparsable value throws Exception with a localized message from Resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Solrivik
{
    public class WdfFile
    {
        public Score Score = new Score();

        /// <summary>
        /// Only version 2.1.0 files supply tracks, so older files leave this as constructed.
        /// </summary>
        public ExportSettingModel Export = new ExportSettingModel();

        /// <summary>
        /// Reads the whole file in one pass; the using block disposes the reader on every return
        /// and on exceptions.
        /// </summary>
        public static WdfFile Load(string file)
        {
            WdfFile wdf = new WdfFile();
            using (StreamReader r = new StreamReader(file))
            {
                //ファイルの形式を読み込む
                if (r.ReadLine() == null)
                    throw new Exception(Solrivik.Resources.Get("VersionNotSpecified"));
                string? ver = r.ReadLine();
                if (ver == null)
                    throw new Exception(Solrivik.Resources.Get("VersionNotSpecified"));
                else if (ver == "1.0.0" || ver == "1.0.1" || ver == "2.0.0" || ver == "2.1.0")
                {
                    // Instrument given to every part of a 1.0.0 file, which stores one instrument
                    // for the whole score instead of one per part.
                    string defaultInstrument = "Piano";

                    if (ver == "1.0.0")
                    {
                        //音源の種類を決定する。
                        //wdf仕様が変わったけどわざわざ今までのファイルを書き換えるのも徒労なので残してある
                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        // Anything but Dls gives the internal sound source name from Resources and
                        // leaves the following voice line unused; with Dls that voice becomes the
                        // instrument, e.g. voice Strings gives every part Strings.
                        string? soundSource = r.ReadLine();
                        if (soundSource == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        else if (soundSource != "Dls")
                            defaultInstrument = Solrivik.Resources.Get("SolrivikInternalSoundSource");

                        //音色を決定する
                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string? voice = r.ReadLine();
                        if (voice == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        if (soundSource == "Dls")
                            defaultInstrument = voice;
                    }
                    // From here on each section is a label line, a count line and that many record
                    // lines.
                    if (r.ReadLine() == null)
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    //拍子記号を読み込む
                    string? raw;
                    raw = r.ReadLine();
                    if (raw == null || !(int.TryParse(raw, out int count)))
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    for (int i = 0; i < count; i++)
                    {
                        string? line = r.ReadLine();
                        if (line == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string[] fields = line.Split(',');
                        if (fields.Length != 3)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        
                        if (!int.TryParse(fields[0], out int pos) || !int.TryParse(fields[1], out int num) || !int.TryParse(fields[2], out int den))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        // Beat records are position,numerator,denominator, e.g. 0,3,4 puts 3/4 at
                        // position 0; the numbers are cast straight to the enums, whose values
                        // equal their numbers.
                        wdf.Score.Beats.Add(pos, new Beat() { Numerator = (Numerator)num, Denominator = (Denominator)den });
                    }
                    if (r.ReadLine() == null)
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    //テンポを読み込む
                    raw = r.ReadLine();
                    if (raw == null || !(int.TryParse(raw, out count)))
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    for (int i = 0; i < count; i++)
                    {
                        string? line = r.ReadLine();
                        if (line == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        // Tempo records are position,tempo, both integers.
                        string[] fields = line.Split(',');
                        if (fields.Length != 2)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        if (!int.TryParse(fields[0], out int pos) || !int.TryParse(fields[1], out int tempo))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        wdf.Score.Tempos.Add(pos, tempo);
                    }
                    // Comments exist from 1.0.1 on; 1.0.0 files go straight from tempos to parts.
                    if (ver == "1.0.1" || ver == "2.0.0" || ver == "2.1.0")
                    {
                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        //コメントを読み込む
                        raw = r.ReadLine();
                        if (raw == null || !(int.TryParse(raw, out count)))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        for (int i = 0; i < count; i++)
                        {
                            string? line = r.ReadLine();
                            if (line == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
#pragma warning disable CS8602
                            string[] fields = line.Split(',');
#pragma warning restore CS8602
                            // A comment record needs a position and at least one more field.
                            if (fields.Length < 2)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));

                            if (!int.TryParse(fields[0], out int pos))
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));

                            // Everything after the first comma is rejoined, so comment text may
                            // contain commas, e.g. 480,a,b gives position 480 and comment a,b;
                            // Save writes comments the same way without escaping.
                            string comment = "";
                            for (int j = 1; j < fields.Length; j++)
                            {
                                comment += fields[j];
                                if (j + 1 < fields.Length)
                                    comment += ",";
                            }

                            wdf.Score.Comments.Add(pos, comment);
                        }
                    }
                    if (r.ReadLine() is null)
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    //パートを読み込む
                    raw = r.ReadLine();
                    if (raw == null || !(int.TryParse(raw, out count)))
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    // Each part is a part label followed by label and value pairs for id (2.1.0
                    // only), name, type, instrument (not 1.0.0), color and notes, then panpot from
                    // 2.0.0 on.
                    for (int i = 0; i < count; i++)
                    {
                        Part part = new Part();
                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        // Older versions store no id, so those parts get a new one from SetID.
                        if (ver == "1.0.0" || ver == "1.0.1" || ver == "2.0.0")
                            part.SetID();
                        else
                        {
                            if (r.ReadLine() == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            if ((raw = r.ReadLine()) == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            part.ID = raw;
                        }

                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string? name = r.ReadLine();
                        if (name == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        part.Name = name;
                        if (r.ReadLine() is null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        raw = r.ReadLine();
                        PartType type;
                        // Enum.TryParse accepts the member name that Save writes through ToString,
                        // and numeric strings as well.
                        if (raw == null || !(System.Enum.TryParse(raw, out type)))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        part.Type = type;

                        // 1.0.0 parts have no instrument line and take the score-wide default.
                        if (ver == "1.0.0")
                        {
                            part.Instrument = defaultInstrument;
                        }
                        else
                        {
                            if (r.ReadLine() == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            string? instrument = r.ReadLine();
                            if (instrument == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            part.Instrument = instrument;
                        }

                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        if ((raw = r.ReadLine()) == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        // Color is red,green,blue, each 0 to 255 because byte.TryParse rejects
                        // anything outside that range.
                        string[] rgb = raw.Split(',');
                        if (rgb.Length != 3)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        if (!byte.TryParse(rgb[0], out byte red) || !byte.TryParse(rgb[1], out byte green) || !byte.TryParse(rgb[2], out byte blue))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        part.Color = new Rgb() { R = red, G = green, B = blue };

                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        raw = r.ReadLine();
                        if (raw == null || !(int.TryParse(raw, out int noteCount)))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        List<Note> notes = new List<Note>();
                        // Note records are length,r for a rest, with anything after r ignored, or
                        // length,key,volume for a sounding note.
                        for (int j = 0; j < noteCount; j++)
                        {
                            string? line = r.ReadLine();
                            if (line == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
#pragma warning disable CS8602
                            string[] fields = line.Split(',');
#pragma warning restore CS8602
                            if (fields.Length < 2)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            if (!int.TryParse(fields[0], out int length))
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            if (fields[1] == "r")
                            {
                                // Rests get key -1 and volume 0 whatever else the line contains.
                                notes.Add(new Note() { IsRest = true, Key = -1, Length = length, Volume = 0, Editing = false, Selected = false });
                                continue;
                            }
                            if (fields.Length != 3)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            if (!int.TryParse(fields[1], out int key) || !int.TryParse(fields[2], out int volume))
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            // Out-of-range keys are clamped rather than rejected: negative keys
                            // become 0 and keys at or above Pitch.NumKeys become 107.
                            if (key < 0)
                                key = 0;
                            if (key >= Pitch.NumKeys)
                                key = 107;

                            notes.Add(new Note() { IsRest = false, Key = key, Length = length, Volume = volume, Editing = false, Selected = false });
                        }
                        part.Notes = notes;

                        // 64 is kept for files before 2.0.0, which have no panpot line.
                        part.Panpot = 64;

                        if (ver == "2.0.0" || ver == "2.1.0")
                        {
                            //パンポットを読み込む
                            if (r.ReadLine() == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            string? line = r.ReadLine();
                            if (raw == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            // Panpot must be 0 to 127; TryParse also returns false on a null line,
                            // so a missing value ends here too.
                            if (!(int.TryParse(line, out int panpot)) || panpot < 0 || panpot > 0x7F)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            part.Panpot = panpot;
                        }

                        wdf.Score.Parts.Add(part);
                    }

                    //ここからしたより以下はバージョン2.1.0からの追加要素

                    if (ver != "2.1.0")
                        return wdf;

                    // Only 2.1.0 files reach the track list; the others have already returned with
                    // Export as constructed.
                    if (r.ReadLine() == null)
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    raw = r.ReadLine();
                    if (raw == null || !(int.TryParse(raw, out count)))
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    for (int i = 0; i < count; i++)
                    {
                        TrackModel track = new TrackModel();

                        // Each track is a track label, a name label and the name, an ids label, a
                        // count and that many part id lines.
                        if (r.ReadLine() is null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        if (r.ReadLine() is null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        raw = r.ReadLine(); 
                        if (raw == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        track.Name = raw;

                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        raw = r.ReadLine();
                        if (raw == null || !(int.TryParse(raw, out int idCount)))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        for (int j = 0; j < idCount; j++)
                        {
                            raw = r.ReadLine();
                            if (raw == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));

                            // Ids are added as read, without checking them against the loaded
                            // parts.
                            track.PartIDs.Add(raw);
                        }

                        wdf.Export.Tracks.Add(track);
                    }

                    return wdf;
                }
                else
                    throw new Exception(Solrivik.Resources.Get("UnknownVersion"));
            }
        }

        /// <summary>
        /// Overwrites the file with version 2.1.0; every part gets its id, instrument and panpot
        /// lines, which Load reads only for that version.
        /// </summary>
        public void Save(string file)
        {
            using (StreamWriter r = new StreamWriter(file))
            {
                // Label and value lines must stay in the exact order Load reads them; changing one
                // side without the other breaks loading.
                r.WriteLine("format");
                r.WriteLine("2.1.0");
                r.WriteLine("beats");
                r.WriteLine(Score.Beats.Count);
                foreach (var beat in Score.Beats)
                {
                    // Casting the enums to int writes the numbers themselves, e.g. a 3/4 beat
                    // becomes 3,4.
                    r.WriteLine($"{beat.Key},{(int)beat.Value.Numerator},{(int)beat.Value.Denominator}");
                }
                r.WriteLine("tempos");
                r.WriteLine(Score.Tempos.Count);
                foreach (var tempo in Score.Tempos)
                {
                    r.WriteLine($"{tempo.Key},{tempo.Value}");
                }
                r.WriteLine("comments");
                r.WriteLine(Score.Comments.Count);
                foreach (var comment in Score.Comments)
                {
                    r.WriteLine($"{comment.Key},{comment.Value}");
                }
                r.WriteLine("parts");
                r.WriteLine(Score.Parts.Count);
                foreach (var part in Score.Parts)
                {
                    r.WriteLine("part");
                    r.WriteLine("id");
                    r.WriteLine(part.ID);
                    r.WriteLine("name");
                    r.WriteLine(part.Name);
                    r.WriteLine("type");
                    // Writes the enum member name, which Load parses back with Enum.TryParse.
                    r.WriteLine(part.Type);
                    r.WriteLine("instrument");
                    r.WriteLine(part.Instrument);
                    r.WriteLine("color");
                    r.WriteLine(part.Color.R + "," + part.Color.G + "," + part.Color.B);
                    r.WriteLine("notes");
                    r.WriteLine(part.Notes.Count);
                    for (int i = 0; i < part.Notes.Count; i++)
                    {
                        // Each note is one line: length,r for a rest, or length,key,volume.
                        r.Write(part.Notes[i].Length + ",");
                        if (part.Notes[i].IsRest)
                            r.Write("r");
                        else
                            r.Write(part.Notes[i].Key + "," + part.Notes[i].Volume);
                        r.WriteLine();
                    }
                    r.WriteLine("panpot");
                    r.WriteLine(part.Panpot);
                }

                //「不正なパートの削除」コマンドと機能を統合
                ExportSettingModel export = Export.Clone();
                // The tracks written are those of the clone after RemoveInvalidPartReferences has
                // run on it with the score.
                export.RemoveInvalidPartReferences(Score);

                // The track section comes last, matching where Load reads the 2.1.0 additions
                // after the parts.
                r.WriteLine("tracks");
                r.WriteLine(export.Tracks.Count);
                foreach (var track in export.Tracks)
                {
                    r.WriteLine("track");
                    r.WriteLine("name");
                    r.WriteLine(track.Name);
                    r.WriteLine("ids");
                    r.WriteLine(track.PartIDs.Count);
                    foreach (var id in track.PartIDs)
                    {
                        r.WriteLine(id);
                    }
                }
            }
        }
    }
}
