using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Solrivik
{
    /// <summary>
    /// Text song format: each section is a label line followed by a count or a value. The loader
    /// skips labels without checking their text.
    /// </summary>
    public class WdfFile
    {
        public Score Score = new Score();

        public ExportSettingModel Export = new ExportSettingModel();

        /// <summary>
        /// Accepts versions 1.0.0, 1.0.1, 2.0.0 and 2.1.0. Fields added in later versions are read
        /// only when the version line says they exist.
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
                    string DefaultInst = "Piano";

                    // 1.0.0 files name a sound source and a voice once for the whole song. These
                    // become the instrument of every part.
                    if (ver == "1.0.0")
                    {
                        //音源の種類を決定する。
                        //wdf仕様が変わったけどわざわざ今までのファイルを書き換えるのも徒労なので残してある
                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string? sar = r.ReadLine();
                        if (sar == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        else if (sar != "Dls")
                            DefaultInst = Solrivik.Resources.Get("SolrivikInternalSoundSource");

                        //音色を決定する
                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string? sav = r.ReadLine();
                        if (sav == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        if (sar == "Dls")
                            DefaultInst = sav;
                    }
                    if (r.ReadLine() == null)
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    //拍子記号を読み込む
                    string? raw;
                    raw = r.ReadLine();
                    if (raw == null || !(int.TryParse(raw, out int count)))
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    for (int i = 0; i < count; i++)
                    {
                        string? raw2 = r.ReadLine();
                        if (raw2 == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string[] ray = raw2.Split(',');
                        if (ray.Length != 3)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        
                        if (!int.TryParse(ray[0], out int pos) || !int.TryParse(ray[1], out int num) || !int.TryParse(ray[2], out int den))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        // Add throws on a duplicate position. The parsed numbers are cast to the
                        // enums without checking they are defined.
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
                        string? raw2 = r.ReadLine();
                        if (raw2 == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string[] ray = raw2.Split(',');
                        if (ray.Length != 2)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        if (!int.TryParse(ray[0], out int pos) || !int.TryParse(ray[1], out int tem))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        wdf.Score.Tempos.Add(pos, tem);
                    }
                    // Comments first appear in 1.0.1.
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
                            string? raw2 = r.ReadLine();
                            if (raw2 == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
#pragma warning disable CS8602
                            string[] ray = raw2.Split(',');
#pragma warning restore CS8602
                            if (ray.Length < 2)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));

                            if (!int.TryParse(ray[0], out int pos))
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));

                            // A comment may itself contain commas. The pieces after the position
                            // are joined back with commas.
                            string raw3 = "";
                            for (int j = 1; j < ray.Length; j++)
                            {
                                raw3 += ray[j];
                                if (j + 1 < ray.Length)
                                    raw3 += ",";
                            }

                            wdf.Score.Comments.Add(pos, raw3);
                        }
                    }
                    if (r.ReadLine() is null)
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    //パートを読み込む
                    raw = r.ReadLine();
                    if (raw == null || !(int.TryParse(raw, out count)))
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    for (int i = 0; i < count; i++)
                    {
                        Part part = new Part();
                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        // Part IDs are stored from 2.1.0 on. Older files get a newly generated ID,
                        // so export tracks from them cannot refer to parts.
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
                        if (raw == null || !(System.Enum.TryParse(raw, out type)))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        part.Type = type;

                        if (ver == "1.0.0")
                        {
                            part.Instrument = DefaultInst;
                        }
                        else
                        {
                            if (r.ReadLine() == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            string? sax = r.ReadLine();
                            if (sax == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            part.Instrument = sax;
                        }

                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        if ((raw = r.ReadLine()) == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        string[] clses = raw.Split(',');
                        if (clses.Length != 3)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        if (!byte.TryParse(clses[0], out byte r2) || !byte.TryParse(clses[1], out byte g) || !byte.TryParse(clses[2], out byte b))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        part.Color = new Rgb() { R = r2, G = g, B = b };

                        if (r.ReadLine() == null)
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));
                        raw = r.ReadLine();
                        if (raw == null || !(int.TryParse(raw, out int nc)))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        List<Note> notes = new List<Note>();
                        for (int j = 0; j < nc; j++)
                        {
                            string? raw2 = r.ReadLine();
                            if (raw2 == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
#pragma warning disable CS8602
                            string[] d = raw2.Split(',');
#pragma warning restore CS8602
                            if (d.Length < 2)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            if (!int.TryParse(d[0], out int l))
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            // A rest line has the form "length,r". Key -1 and volume 0 mark it as
                            // a rest.
                            if (d[1] == "r")
                            {
                                notes.Add(new Note() { IsRest = true, Key = -1, Length = l, Volume = 0, Editing = false, Selected = false });
                                continue;
                            }
                            if (d.Length != 3)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            if (!int.TryParse(d[1], out int k) || !int.TryParse(d[2], out int v))
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            // Keys are clamped into 0..107 instead of rejecting the file.
                            if (k < 0)
                                k = 0;
                            if (k >= 108)
                                k = 107;

                            notes.Add(new Note() { IsRest = false, Key = k, Length = l, Volume = v, Editing = false, Selected = false });
                        }
                        part.Notes = notes;

                        // Panpot defaults to the centre, 64, for versions that predate the field.
                        part.Panpot = 64;

                        if (ver == "2.0.0" || ver == "2.1.0")
                        {
                            //パンポットを読み込む
                            if (r.ReadLine() == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            string? raw2 = r.ReadLine();
                            if (raw == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            // The panpot must lie in 0..127, the MIDI controller range.
                            if (!(int.TryParse(raw2, out int pn)) || pn < 0 || pn > 0x7F)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));
                            part.Panpot = pn;
                        }

                        wdf.Score.Parts.Add(part);
                    }

                    //ここからしたより以下はバージョン2.1.0からの追加要素

                    if (ver != "2.1.0")
                        return wdf;

                    // Export tracks exist only in 2.1.0. Each track lists part IDs, one per line.
                    if (r.ReadLine() == null)
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    raw = r.ReadLine();
                    if (raw == null || !(int.TryParse(raw, out count)))
                        throw new Exception(Solrivik.Resources.Get("FileBroken"));
                    for (int i = 0; i < count; i++)
                    {
                        TrackModel track = new TrackModel();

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
                        if (raw == null || !(int.TryParse(raw, out int cn)))
                            throw new Exception(Solrivik.Resources.Get("FileBroken"));

                        for (int j = 0; j < cn; j++)
                        {
                            raw = r.ReadLine();
                            if (raw == null)
                                throw new Exception(Solrivik.Resources.Get("FileBroken"));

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
        /// Always writes 2.1.0. The label lines must stay in this order, because Load reads by
        /// position.
        /// </summary>
        public void Save(string file)
        {
            using (StreamWriter r = new StreamWriter(file))
            {
                r.WriteLine("format");
                r.WriteLine("2.1.0");
                r.WriteLine("beats");
                r.WriteLine(Score.Beats.Count);
                foreach (var x in Score.Beats)
                {
                    r.WriteLine($"{x.Key},{(int)x.Value.Numerator},{(int)x.Value.Denominator}");
                }
                r.WriteLine("tempos");
                r.WriteLine(Score.Tempos.Count);
                foreach (var x in Score.Tempos)
                {
                    r.WriteLine($"{x.Key},{x.Value}");
                }
                r.WriteLine("comments");
                r.WriteLine(Score.Comments.Count);
                foreach (var x in Score.Comments)
                {
                    // A comment containing a line break would split the record and break a later
                    // load.
                    r.WriteLine($"{x.Key},{x.Value}");
                }
                r.WriteLine("parts");
                r.WriteLine(Score.Parts.Count);
                foreach (var x in Score.Parts)
                {
                    r.WriteLine("part");
                    r.WriteLine("id");
                    r.WriteLine(x.ID);
                    r.WriteLine("name");
                    r.WriteLine(x.Name);
                    r.WriteLine("type");
                    r.WriteLine(x.Type);
                    r.WriteLine("instrument");
                    r.WriteLine(x.Instrument);
                    r.WriteLine("color");
                    r.WriteLine(x.Color.R + "," + x.Color.G + "," + x.Color.B);
                    r.WriteLine("notes");
                    r.WriteLine(x.Notes.Count);
                    for (int i = 0; i < x.Notes.Count; i++)
                    {
                        r.Write(x.Notes[i].Length + ",");
                        if (x.Notes[i].IsRest)
                            r.Write("r");
                        else
                            r.Write(x.Notes[i].Key + "," + x.Notes[i].Volume);
                        r.WriteLine();
                    }
                    r.WriteLine("panpot");
                    r.WriteLine(x.Panpot);
                }

                //「不正なパートの削除」コマンドと機能を統合
                ExportSettingModel ev = Export.Clone();
                ev.RemoveInvalidPartReferences(Score);

                r.WriteLine("tracks");
                r.WriteLine(ev.Tracks.Count);
                foreach (var x in ev.Tracks)
                {
                    r.WriteLine("track");
                    r.WriteLine("name");
                    r.WriteLine(x.Name);
                    r.WriteLine("ids");
                    r.WriteLine(x.PartIDs.Count);
                    foreach (var s in x.PartIDs)
                    {
                        r.WriteLine(s);
                    }
                }
            }
        }
    }
}
