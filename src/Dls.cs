using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Solrivik
{
    /// <summary>
    /// A DLS level 1 sound bank, read into instruments whose Keys hold one waveform per key,
    /// already at the output rate and the key's pitch.
    /// </summary>
    public class Dls
    {
        private readonly List<Instrument> instruments = new();

        public IEnumerable<Instrument> Instruments => instruments;

        /// <summary>
        /// Loop and tuning of a sample, from a region's or a wave's wsmp chunk.
        /// </summary>
        private class SampleInfo
        {
            public int UnityNote = 60;
            public int FineTune;
            public bool Looped;
            public int LoopStart;
            public int LoopLength;
        }

        private class Sample
        {
            public short[] Data = Array.Empty<short>();
            public int Rate;
            public SampleInfo Info = new();
        }

        private class Region
        {
            public int KeyLow;
            public int KeyHigh;
            public Sample Sample = default!;
            public SampleInfo Info = default!;
        }

        /// <summary>
        /// Throws InvalidDataException when the file is not a DLS bank or a chunk runs past its
        /// parent; Sound.InitDlsAsync then skips the file.
        /// </summary>
        public static Dls Parse(string path)
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || FourCC(bytes, 0) != "RIFF" || FourCC(bytes, 8) != "DLS " || 8 + ReadInt(bytes, 4) > bytes.Length)
            {
                throw new InvalidDataException();
            }

            var body = Chunks(bytes, 12, 8 + ReadInt(bytes, 4)).ToList();

            // Waves are keyed by their offset in the pool, which is what the ptbl cues give.
            var samples = new List<Sample?>();
            var sampleByOffset = new Dictionary<int, int>();
            foreach (var pool in body.Where(c => IsList(bytes, c, "wvpl")))
            {
                foreach (var wave in Chunks(bytes, pool.offset + 4, pool.offset + pool.size).Where(c => IsList(bytes, c, "wave")))
                {
                    sampleByOffset[wave.offset - 8 - (pool.offset + 4)] = samples.Count;
                    samples.Add(ReadSample(bytes, wave));
                }
            }
            var cues = new List<int>();
            foreach (var table in body.Where(c => c.id == "ptbl"))
            {
                var count = ReadInt(bytes, table.offset + 4);
                for (var i = 0; i < count; i++)
                {
                    var offset = ReadInt(bytes, table.offset + ReadInt(bytes, table.offset) + i * 4);
                    cues.Add(sampleByOffset.TryGetValue(offset, out var index) ? index : -1);
                }
            }

            var dls = new Dls();
            foreach (var list in body.Where(c => IsList(bytes, c, "lins")))
            {
                foreach (var ins in Chunks(bytes, list.offset + 4, list.offset + list.size).Where(c => IsList(bytes, c, "ins ")))
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    var regions = new List<Region>();
                    foreach (var chunk in Chunks(bytes, ins.offset + 4, ins.offset + ins.size))
                    {
                        if (IsList(bytes, chunk, "INFO"))
                        {
                            foreach (var inam in Chunks(bytes, chunk.offset + 4, chunk.offset + chunk.size).Where(c => c.id == "INAM"))
                            {
                                name = Encoding.UTF8.GetString(bytes, inam.offset, inam.size).TrimEnd('\0');
                            }
                        }
                        else if (IsList(bytes, chunk, "lrgn"))
                        {
                            foreach (var rgn in Chunks(bytes, chunk.offset + 4, chunk.offset + chunk.size).Where(c => IsList(bytes, c, "rgn ")))
                            {
                                var region = ReadRegion(bytes, rgn, samples, cues);
                                if (region != null)
                                {
                                    regions.Add(region);
                                }
                            }
                        }
                    }

                    // An instrument whose regions all point at missing or unsupported waves has
                    // nothing to play.
                    if (regions.Count == 0)
                    {
                        continue;
                    }
                    var instrument = new Instrument() { Name = name, Keys = new Waveform[Pitch.NumKeys] };
                    for (var key = 0; key < Pitch.NumKeys; key++)
                    {
                        // A DLS note is a MIDI note, and key 0 is MIDI note 24. Keys outside every
                        // region take the nearest one.
                        var note = key + 24;
                        var region = regions.FirstOrDefault(r => r.KeyLow <= note && note <= r.KeyHigh)
                            ?? regions.OrderBy(r => Math.Min(Math.Abs(note - r.KeyLow), Math.Abs(note - r.KeyHigh))).First();
                        instrument.Keys[key] = Resample(region.Sample, region.Info, note);
                    }
                    dls.instruments.Add(instrument);
                }
            }
            return dls;
        }

        /// <summary>
        /// Reads a wave of the pool; a format other than 8 or 16-bit PCM gives null.
        /// </summary>
        private static Sample? ReadSample(byte[] bytes, (string id, int offset, int size) wave)
        {
            var sample = new Sample();
            int format = 0, channels = 0, bits = 0, blockAlign = 0;
            byte[]? data = null;
            foreach (var chunk in Chunks(bytes, wave.offset + 4, wave.offset + wave.size))
            {
                switch (chunk.id)
                {
                    case "fmt ":
                        if (chunk.size < 16) { throw new InvalidDataException(); }
                        format = BitConverter.ToUInt16(bytes, chunk.offset);
                        channels = BitConverter.ToUInt16(bytes, chunk.offset + 2);
                        sample.Rate = ReadInt(bytes, chunk.offset + 4);
                        blockAlign = BitConverter.ToUInt16(bytes, chunk.offset + 12);
                        bits = BitConverter.ToUInt16(bytes, chunk.offset + 14);
                        break;
                    case "wsmp":
                        sample.Info = ReadSampleInfo(bytes, chunk);
                        break;
                    case "data":
                        data = bytes[chunk.offset..(chunk.offset + chunk.size)];
                        break;
                }
            }
            if (data == null || format != 1 || channels < 1 || sample.Rate <= 0 || (bits != 8 && bits != 16) || blockAlign < channels * bits / 8)
            {
                return null;
            }

            // Only the first channel is kept; DLS level 1 waves are mono.
            sample.Data = new short[data.Length / blockAlign];
            for (var i = 0; i < sample.Data.Length; i++)
            {
                sample.Data[i] = bits == 16 ? BitConverter.ToInt16(data, i * blockAlign) : (short)((data[i * blockAlign] - 128) << 8);
            }
            return sample;
        }

        private static SampleInfo ReadSampleInfo(byte[] bytes, (string id, int offset, int size) chunk)
        {
            if (chunk.size < 20) { throw new InvalidDataException(); }
            var info = new SampleInfo()
            {
                UnityNote = BitConverter.ToUInt16(bytes, chunk.offset + 4),
                FineTune = BitConverter.ToInt16(bytes, chunk.offset + 6),
            };
            var loops = ReadInt(bytes, chunk.offset + 16);
            // The loops follow the header, whose size cbSize gives.
            var loop = chunk.offset + ReadInt(bytes, chunk.offset);
            if (loops > 0 && loop >= chunk.offset + 20 && loop + 16 <= chunk.offset + chunk.size)
            {
                info.LoopStart = ReadInt(bytes, loop + 8);
                info.LoopLength = ReadInt(bytes, loop + 12);
                info.Looped = info.LoopLength > 0;
            }
            return info;
        }

        /// <summary>
        /// Reads rgnh, wsmp and wlnk; a region whose wave is missing or unsupported gives null.
        /// </summary>
        private static Region? ReadRegion(byte[] bytes, (string id, int offset, int size) rgn, List<Sample?> samples, List<int> cues)
        {
            var region = new Region();
            SampleInfo? info = null;
            var index = -1;
            foreach (var chunk in Chunks(bytes, rgn.offset + 4, rgn.offset + rgn.size))
            {
                switch (chunk.id)
                {
                    case "rgnh":
                        if (chunk.size < 4) { throw new InvalidDataException(); }
                        region.KeyLow = BitConverter.ToUInt16(bytes, chunk.offset);
                        region.KeyHigh = BitConverter.ToUInt16(bytes, chunk.offset + 2);
                        break;
                    case "wsmp":
                        info = ReadSampleInfo(bytes, chunk);
                        break;
                    case "wlnk":
                        if (chunk.size < 12) { throw new InvalidDataException(); }
                        index = ReadInt(bytes, chunk.offset + 8);
                        break;
                }
            }
            // Without a ptbl the table index counts the waves of the pool in order.
            if (cues.Count > 0)
            {
                index = index >= 0 && index < cues.Count ? cues[index] : -1;
            }
            if (index < 0 || index >= samples.Count || samples[index] == null)
            {
                return null;
            }
            region.Sample = samples[index]!;
            // The region's wsmp overrides the wave's own.
            region.Info = info ?? region.Sample.Info;
            return region;
        }

        /// <summary>
        /// Resamples linearly to SoundDriver.Frequency at the pitch of the MIDI note. A looped
        /// sample ends at its loop end, as Sound plays the whole of Data and then repeats the loop,
        /// and its loop is repeated until it lasts a tenth of a second, so rounding the loop to
        /// whole samples barely moves the pitch.
        /// </summary>
        private static Waveform Resample(Sample sample, SampleInfo info, int note)
        {
            var step = sample.Rate / (double)SoundDriver.Frequency * Math.Pow(2, ((note - info.UnityNote) * 100 + info.FineTune) / 1200.0);
            var looped = info.Looped && info.LoopStart >= 0 && info.LoopStart + (long)info.LoopLength <= sample.Data.Length;
            var loopEnd = info.LoopStart + info.LoopLength;

            double Source(long index)
            {
                if (looped && index >= loopEnd)
                {
                    index = info.LoopStart + (index - info.LoopStart) % info.LoopLength;
                }
                return index < sample.Data.Length ? sample.Data[index] : 0;
            }

            var waveform = new Waveform() { LoopType = looped ? LoopType.Continue : LoopType.Release };
            double sourceLength = sample.Data.Length;
            if (looped)
            {
                var repeats = Math.Max(1, (int)Math.Ceiling(SoundDriver.Frequency / 10.0 * step / info.LoopLength));
                sourceLength = info.LoopStart + (double)repeats * info.LoopLength;
                waveform.LoopStartIndex = (int)Math.Round(info.LoopStart / step);
            }
            waveform.Data = new short[Math.Max(1, (int)Math.Round(sourceLength / step))];
            for (var i = 0; i < waveform.Data.Length; i++)
            {
                var position = i * step;
                var index = (long)position;
                var fraction = position - index;
                waveform.Data[i] = (short)Math.Round(Source(index) * (1 - fraction) + Source(index + 1) * fraction);
            }
            if (looped)
            {
                waveform.LoopStartIndex = Math.Min(waveform.LoopStartIndex, waveform.Data.Length - 1);
                waveform.LoopLength = waveform.Data.Length - waveform.LoopStartIndex;
            }
            return waveform;
        }

        /// <summary>
        /// The chunks between start and end, each as its id, the offset of its data and the data
        /// size; a LIST's data begins with its list type.
        /// </summary>
        private static IEnumerable<(string id, int offset, int size)> Chunks(byte[] bytes, int start, int end)
        {
            var position = start;
            while (position + 8 <= end)
            {
                var size = ReadInt(bytes, position + 4);
                if (size < 0 || position + 8 + (long)size > end)
                {
                    throw new InvalidDataException();
                }
                yield return (FourCC(bytes, position), position + 8, size);
                // Chunks are padded to an even size.
                position += 8 + size + (size & 1);
            }
        }

        private static bool IsList(byte[] bytes, (string id, int offset, int size) chunk, string type)
        {
            return chunk.id == "LIST" && chunk.size >= 4 && FourCC(bytes, chunk.offset) == type;
        }

        private static string FourCC(byte[] bytes, int offset) => Encoding.ASCII.GetString(bytes, offset, 4);

        private static int ReadInt(byte[] bytes, int offset) => BitConverter.ToInt32(bytes, offset);
    }
}
