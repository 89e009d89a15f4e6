using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Solrivik.Ust
{
	/// <summary>
	/// A singing-voice score in the UST text format, read into the piano roll's units: 96 ticks
	/// per quarter instead of the file's 480, and keys 24 below the file's MIDI note numbers, as
	/// Sound adds 24 on its MIDI path.
	/// </summary>
	public class UstFile
	{
		/// <summary>
		/// Notes and rests laid end to end; AddTo gives the notes their volume.
		/// </summary>
		public List<Note> Notes = new List<Note>();

		/// <summary>
		/// Each sung note's lyric at the tick where the note starts.
		/// </summary>
		public SortedDictionary<int, string> Lyrics = new SortedDictionary<int, string>();

		/// <summary>
		/// The [#SETTING] tempo, or null when the file gives none.
		/// </summary>
		public int? Tempo;

		static UstFile()
		{
			// Shift_JIS, the format's default, is only there once the code page provider is
			// registered.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// Reads the file in its Charset, or Shift_JIS when it names none. A note whose key falls
		/// outside 0..107, or a file that cannot be read as a score, throws InvalidDataException
		/// with a message for the user.
		/// </summary>
		public static UstFile Load(string path)
		{
			// The Charset line is ASCII in every encoding the format uses, so a first pass in
			// Latin-1 finds it before the text is decoded.
			string? charset = ReadSections(File.ReadAllLines(path, Encoding.Latin1))
				.Select(s => s.Values.GetValueOrDefault("Charset")).FirstOrDefault(c => c != null);
			// A byte order mark, if any, still wins over the encoding given here.
			var sections = ReadSections(File.ReadAllLines(path, Encoding.GetEncoding(charset ?? "shift_jis")));

			var file = new UstFile();
			// Positions are kept in the file's ticks and each note's ends converted, so lengths
			// that are not multiples of 5 do not add up rounding errors.
			int position = 0;
			foreach (var (name, values) in sections)
			{
				if (name == "SETTING" && values.TryGetValue("Tempo", out var tempo))
				{
					if (!double.TryParse(tempo, NumberStyles.Float, CultureInfo.InvariantCulture, out double bpm) || Math.Round(bpm) < 1)
						throw new InvalidDataException(Resources.Get("FileBroken"));
					file.Tempo = (int)Math.Round(bpm);
				}
				// Only the numbered sections are notes; [#PREV], [#NEXT] and the like are not.
				if (name.Length == 0 || !name.All(char.IsAsciiDigit))
					continue;

				if (!values.TryGetValue("Length", out var lengthText) || !int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out int length))
					throw new InvalidDataException(Resources.Get("FileBroken"));
				int start = position * MidiFile.TicksPerQuarter / 480;
				position += length;
				int end = position * MidiFile.TicksPerQuarter / 480;
				// A note shorter than one piano roll tick is dropped with its lyric.
				if (end == start)
					continue;

				string lyric = values.GetValueOrDefault("Lyric", "").Trim();
				if (lyric.Length == 0 || lyric == "R")
				{
					file.Notes.Add(new Note() { IsRest = true, Key = -1, Length = end - start, Volume = 0, Selected = false, Editing = false });
					continue;
				}
				if (!values.TryGetValue("NoteNum", out var noteNum) || !int.TryParse(noteNum, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int midiKey))
					throw new InvalidDataException(Resources.Get("FileBroken"));
				if (midiKey - 24 < 0 || midiKey - 24 > 107)
					throw new InvalidDataException(string.Format(Resources.Get("UstKeyOutOfRange"), name, midiKey));
				file.Notes.Add(new Note() { IsRest = false, Key = midiKey - 24, Length = end - start, Volume = 0, Selected = false, Editing = false });
				file.Lyrics[start] = lyric;
			}
			if (file.Notes.Count == 0)
				throw new InvalidDataException(Resources.Get("FileBroken"));
			return file;
		}

		/// <summary>
		/// Splits "[#NAME]" sections into their "Key=Value" lines; lines before the first section
		/// and lines without "=" are skipped.
		/// </summary>
		private static List<(string Name, Dictionary<string, string> Values)> ReadSections(string[] lines)
		{
			var sections = new List<(string Name, Dictionary<string, string> Values)>();
			foreach (string line in lines)
			{
				int equal = line.IndexOf('=');
				if (line.StartsWith("[#") && line.EndsWith("]"))
					sections.Add((line[2..^1], new Dictionary<string, string>()));
				else if (sections.Count > 0 && equal > 0)
					sections[^1].Values[line[..equal]] = line[(equal + 1)..];
			}
			return sections;
		}

		/// <summary>
		/// Adds part to the score as a Melody part holding these notes at the given volume, pads
		/// the parts as opening a file does, writes each lyric as the comment at its tick (over any
		/// comment there), and puts the file's tempo at tick 0 when the score has only the default
		/// tempo of 120 there.
		/// </summary>
		public void AddTo(Score score, Part part, int volume)
		{
			part.Type = PartType.Melody;
			part.Notes = Notes.Select(n => n.Clone()).ToList();
			foreach (var note in part.Notes.Where(n => !n.IsRest))
				note.Volume = volume;
			score.Parts.Add(part);

			// Pads to the longest part, then to whole bars.
			BucketModel.CeilingPartsLengthToBarSize(score);
			// A part that fills its last bar gets one more, so the song's end still shows.
			if (BucketModel.ExistsFilledPart(score))
				BucketModel.AppendBars(1, score);

			foreach (var lyric in Lyrics)
				score.Comments[lyric.Key] = lyric.Value;

			if (Tempo != null && score.Tempos.Count == 1 && score.Tempos.TryGetValue(0, out int current) && current == 120)
				score.Tempos[0] = Tempo.Value;
		}
	}
}
