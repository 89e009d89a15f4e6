/*
 * Checks the sound data readers and writers: a DLS bank built in memory, WAV files, the tone
 * settings file and the MIDI program table. Chunk, List, Ints and Shorts assemble RIFF chunks byte
 * by byte. Bank uses them to build a one-instrument DLS whose tuning sits either in the region or
 * in the wave. The tone file tests save by relative name in the working folder.
 */
using System.Text;
using Solrivik.Data;

namespace Solrivik.Tests;

// Saves tone.wsg by relative name, so it runs apart from ChordDataTests, which changes the working folder.
[Collection("Working folder")]
public class SoundTests
{
    /// <summary>
    /// A RIFF chunk is a four-character id, a 32-bit size of the data only, then the data.
    /// Odd-length data gets one zero padding byte that the size leaves out; 5 data bytes, for
    /// example, give size 5 and 6 bytes after the header.
    /// </summary>
    private static byte[] Chunk(string id, params byte[][] parts)
    {
        var data = parts.SelectMany(p => p).ToArray();
        var padding = new byte[data.Length % 2];
        return [.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(data.Length), .. data, .. padding];
    }

    /// <summary>
    /// A LIST chunk's data is its four-character type followed by the chunks it holds.
    /// </summary>
    private static byte[] List(string type, params byte[][] chunks) => Chunk("LIST", [Encoding.ASCII.GetBytes(type), .. chunks]);

    private static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    private static byte[] Shorts(params int[] values) => values.SelectMany(v => BitConverter.GetBytes((short)v)).ToArray();

    /// <summary>
    /// One instrument over all keys, one 16-bit wave at 22000 Hz of a 220 Hz sine (A3, unity
    /// note 57) whose second period loops; the tuning sits in the region or in the wave.
    /// </summary>
    private static byte[] Bank(bool regionTuning)
    {
        // These are the DLS wave sample fields: unity note 57 with no fine tune, no gain and no
        // options. One loop follows, of type 0, starting at sample 100 and 100 samples long.
        var wsmp = Chunk("wsmp", Ints(20), Shorts(57, 0), Ints(0, 0, 1), Ints(16, 0, 100, 100));
        // There are 200 samples with a 100-sample period. At 22000 Hz that makes 220 Hz, and the
        // loop covers the second period.
        var sine = Enumerable.Range(0, 200).Select(i => (int)Math.Round(10000 * Math.Sin(2 * Math.PI * i / 100))).ToArray();
        var wave = List("wave",
            Chunk("fmt ", Shorts(1, 1), Ints(22000, 44000), Shorts(2, 16)),
            regionTuning ? [] : wsmp,
            Chunk("data", Shorts(sine)));
        // The region spans keys 0 to 127 and velocities 0 to 127 and links to wave 0 of the pool.
        var region = List("rgn ", Chunk("rgnh", Shorts(0, 127, 0, 127, 0, 0)), regionTuning ? wsmp : [], Chunk("wlnk", Shorts(0, 0), Ints(1, 0)));
        var instrument = List("ins ", Chunk("insh", Ints(1, 0, 0)), List("lrgn", region), List("INFO", Chunk("INAM", Encoding.ASCII.GetBytes("Sine\0"))));
        // A pool table with one cue at offset 0 is written only in the region-tuning bank.
        return Chunk("RIFF", Encoding.ASCII.GetBytes("DLS "), Chunk("colh", Ints(1)), List("lins", instrument),
            regionTuning ? Chunk("ptbl", Ints(8, 1, 0)) : [], List("wvpl", wave));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DlsKey45PlaysA440AndLoopsWholePeriods(bool regionTuning)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Bank(regionTuning));
        var instrument = Dls.Parse(path).Instruments.Single();
        File.Delete(path);

        Assert.Equal("Sine", instrument.Name);
        Assert.All(instrument.Keys, Assert.NotNull);
        // Key 45 is MIDI note 69 here, 24 above the key, as the MIDI export shows. That is an
        // octave above the unity note 57, so it should sound at 440 Hz.
        var wave = instrument.Keys[45];
        // These are the upward zero crossings, each placed between two samples by linear
        // interpolation. The mean period is the span from the first crossing to the last, divided
        // by the number of gaps.
        var rises = Enumerable.Range(1, wave.Data.Length - 1).Where(i => wave.Data[i - 1] < 0 && wave.Data[i] >= 0)
            .Select(i => i - 1 + wave.Data[i - 1] / (double)(wave.Data[i - 1] - wave.Data[i])).ToList();
        var period = (rises.Last() - rises.First()) / (rises.Count - 1);
        // The expected period, SoundDriver.Frequency / 440 samples, must match within 0.05
        // samples.
        Assert.Equal(SoundDriver.Frequency / 440.0, period, 0.05);
        Assert.Equal(LoopType.Continue, wave.LoopType);
        Assert.Equal(wave.Data.Length, wave.LoopStartIndex + wave.LoopLength);
        // Whole periods, near enough that repeating the loop keeps the pitch within two cents.
        var periods = wave.LoopLength / period;
        // The loop must be within a thousandth of a period per period of a whole number of
        // periods.
        Assert.InRange(Math.Abs(periods - Math.Round(periods)), 0, periods / 1000);
    }

    [Fact]
    public void DlsParseThrowsOnTruncatedOrForeignFile()
    {
        var path = Path.GetTempFileName();
        var bank = Bank(true);
        // The first half of the bank is written, cutting its chunks short. Changing byte 8, the
        // first letter of the "DLS " form type, makes the file foreign.
        File.WriteAllBytes(path, bank[..(bank.Length / 2)]);
        Assert.Throws<InvalidDataException>(() => Dls.Parse(path));
        bank[8] = (byte)'W';
        File.WriteAllBytes(path, bank);
        Assert.Throws<InvalidDataException>(() => Dls.Parse(path));
        File.Delete(path);
    }

    [Fact]
    public async Task WaveReadWithLongFmtChunkWritesAReadableFile()
    {
        // An 18-byte fmt chunk, as some tools write it: the PCM fields and a zero extra size.
        var path = Path.GetTempFileName();
        // The data holds interleaved left and right samples: left 100 and 200, right -100 and
        // -200.
        File.WriteAllBytes(path, Chunk("RIFF", Encoding.ASCII.GetBytes("WAVE"),
            Chunk("fmt ", Shorts(1, 2), Ints(44100, 176400), Shorts(4, 16, 0)), Chunk("data", Shorts(100, -100, 200, -200))));
        var wave = Wave.ReadFrom(path);
        // The rewritten file goes over the file it was read from, then is read back.
        using (var stream = File.Create(path))
            await wave.WriteToAsync(stream);
        var written = Wave.ReadFrom(path);
        File.Delete(path);

        Assert.Equal([100, 200], written.BodyLeft);
        Assert.Equal([-100, -200], written.BodyRight);
    }

    [Fact]
    public void ToneSettingFileRoundTrip()
    {
        var model = new InternalSoundSettingModel();
        model.SetInitialValue();
        model.OvertoneRatios[3] = 0.25;
        model.DecayRatios[20] = 0.125;
        // Save writes ToneSettingFile.FileName relative to the working folder, and the file is
        // deleted once it is loaded back.
        new ToneSettingFile { Content = model }.Save();
        var loaded = ToneSettingFile.Load().Content;
        File.Delete(ToneSettingFile.FileName);

        Assert.Equal(model, loaded);
    }

    [Fact]
    public void ToneSettingFileMissingOrShortGivesDefaults()
    {
        var defaults = new InternalSoundSettingModel();
        defaults.SetInitialValue();
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Assert.Equal(defaults, ToneSettingFile.Load(path).Content);
        // A valid header followed by only three values still loads as the defaults.
        File.WriteAllLines(path, ["format", "2.0.0", "0.5", "0.5", "0.5"]);
        Assert.Equal(defaults, ToneSettingFile.Load(path).Content);
        File.Delete(path);
    }

    [Fact]
    public void NameToProgramFindsEachProgram()
    {
        // Each name maps back to its own index, so no name also appears at an earlier index.
        for (var n = 0; n < MidiProgramTable.Contents.Length; n++)
            Assert.Equal(n, MidiProgramTable.NameToProgram(MidiProgramTable.Contents[n]));
    }
}
