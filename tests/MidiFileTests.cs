namespace Solrivik.Tests;

public class MidiFileTests
{
    /// <summary>
    /// A violin part (program 40, centre pan) playing A (key 45, volume 15) and B (key 47,
    /// volume 10) as quarter notes, then a half rest, and a muted part.
    /// </summary>
    private static Score TwoNotes()
    {
        var violin = Scores.Part(PartType.Melody, (45, 96), (47, 96), (-1, 192));
        violin.Instrument = "Violin";
        violin.Panpot = 64;
        violin.Notes[0].Volume = 15;
        var muted = Scores.Part(PartType.Chord, (50, 384));
        muted.Mute = true;
        return Scores.New(violin, muted);
    }

    private static byte[] Track(params byte[] events) => [.. "MTrk"u8, 0, 0, 0, (byte)(events.Length + 4), .. events, 0, 0xFF, 0x2F, 0];

    [Fact]
    public void HasTempoProgramPanAndNotesOfUnmutedParts()
    {
        byte[] expected = [.. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, 2, 0, 96,
            .. Track(0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20, 0, 0xFF, 0x58, 4, 4, 2, 24, 8),
            .. Track(0, 0xC0, 40, 0, 0xB0, 10, 64, 0, 0x90, 69, 127, 96, 0x80, 69, 127, 0, 0x90, 71, 91, 96, 0x80, 71, 91)];

        Assert.Equal(expected, MidiFile.Create(TwoNotes(), 0).ToBytes());
    }

    [Fact]
    public void FromLaterCursorKeepsTempoAndCutsTheSoundingNote()
    {
        var score = TwoNotes();
        score.Tempos.Add(144, 90);
        byte[] expected = [.. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, 2, 0, 96,
            .. Track(0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20, 0, 0xFF, 0x58, 4, 4, 2, 24, 8, 96, 0xFF, 0x51, 3, 0x0A, 0x2C, 0x2A),
            .. Track(0, 0xC0, 40, 0, 0xB0, 10, 64, 0, 0x90, 69, 127, 48, 0x80, 69, 127, 0, 0x90, 71, 91, 96, 0x80, 71, 91)];

        Assert.Equal(expected, MidiFile.Create(score, 48).ToBytes());
    }

    [Fact]
    public void LeavesOutTheNotesAboveMidiNote127()
    {
        var part = Scores.Part(PartType.Melody, (60, 96), (105, 96));
        part.Instrument = "Violin";
        part.Panpot = 64;
        // Key 105 would be note 129, a byte with the high bit set where a data byte belongs.
        byte[] expected = [.. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, 2, 0, 96,
            .. Track(0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20, 0, 0xFF, 0x58, 4, 4, 2, 24, 8),
            .. Track(0, 0xC0, 40, 0, 0xB0, 10, 64, 0, 0x90, 84, 91, 96, 0x80, 84, 91)];

        Assert.Equal(expected, MidiFile.Create(Scores.New(part), 0).ToBytes());
    }
}
