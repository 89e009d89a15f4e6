using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solrivik.Data;

namespace Solrivik
{
    /// <summary>
    /// A Standard MIDI File (format 1) of a score: a conductor track with the tempos and time
    /// signatures, then one track per part that is not muted.
    /// </summary>
    public class MidiFile
    {
        /// <summary>
        /// The score's own resolution: a quarter note is 96 ticks.
        /// </summary>
        public const int TicksPerQuarter = 96;

        private readonly List<List<(int tick, byte[] data)>> tracks = new();

        /// <summary>
        /// Everything from tick cursor on, moved to start at tick 0. The tempo and time signature
        /// in effect at the cursor come first, and a note sounding across the cursor plays its
        /// rest, as the waveform played from the cursor does. Notes, programs and pans are those
        /// Sound sends live: key + 24, Sound.VelocityTable[volume], CC 10 from Panpot.
        /// </summary>
        public static MidiFile Create(Score score, int cursor)
        {
            var midi = new MidiFile();

            var conductor = new List<(int tick, byte[] data)>();
            var tempoFrom = score.Tempos.Keys.LastOrDefault(k => k <= cursor, 0);
            foreach (var tempo in score.Tempos.Where(t => t.Key >= tempoFrom))
            {
                var microseconds = 60000000 / tempo.Value;
                conductor.Add((Math.Max(0, tempo.Key - cursor), new byte[] { 0xFF, 0x51, 3, (byte)(microseconds >> 16), (byte)(microseconds >> 8), (byte)microseconds }));
            }
            var beatFrom = score.Beats.Keys.LastOrDefault(k => k <= cursor, 0);
            foreach (var beat in score.Beats.Where(b => b.Key >= beatFrom))
            {
                var denominator = (byte)Math.Log2((int)beat.Value.Denominator);
                conductor.Add((Math.Max(0, beat.Key - cursor), new byte[] { 0xFF, 0x58, 4, (byte)beat.Value.Numerator, denominator, 24, 8 }));
            }
            midi.tracks.Add(conductor.OrderBy(e => e.tick).ToList());

            foreach (var part in score.Parts.Where(p => !p.Mute))
            {
                // Channel 10 is the GM drum kit, so parts take the other 15 channels in turn.
                var channel = (midi.tracks.Count - 1) % 15;
                if (channel >= 9)
                {
                    channel++;
                }

                var track = new List<(int tick, byte[] data)>
                {
                    (0, new byte[] { (byte)(0xC0 | channel), (byte)MidiProgramTable.NameToProgram(part.Instrument) }),
                    (0, new byte[] { (byte)(0xB0 | channel), 10, (byte)part.Panpot }),
                };
                // Notes are laid end to end, so the events come out in time order.
                var position = 0;
                foreach (var note in part.Notes)
                {
                    var start = position;
                    position += note.Length;
                    var velocity = note.IsRest ? (byte)0 : Sound.VelocityTable[note.Volume];
                    var key = Pitch.ToUpperOctave(Pitch.ToUpperOctave(note.Key));
                    // The top keys of the roll would pass note 127: they have no MIDI note.
                    if (velocity == 0 || position <= cursor || key > 127)
                    {
                        continue;
                    }
                    track.Add((Math.Max(0, start - cursor), new byte[] { (byte)(0x90 | channel), (byte)key, velocity }));
                    track.Add((position - cursor, new byte[] { (byte)(0x80 | channel), (byte)key, velocity }));
                }
                midi.tracks.Add(track);
            }

            return midi;
        }

        /// <summary>
        /// The file's bytes: MThd, then each track as an MTrk chunk of delta-timed events ended by
        /// End of Track.
        /// </summary>
        public byte[] ToBytes()
        {
            var stream = new MemoryStream();
            stream.Write("MThd"u8);
            WriteBigEndian(stream, 6, 4);
            WriteBigEndian(stream, 1, 2);
            WriteBigEndian(stream, tracks.Count, 2);
            WriteBigEndian(stream, TicksPerQuarter, 2);

            foreach (var track in tracks)
            {
                var body = new MemoryStream();
                var previous = 0;
                foreach (var (tick, data) in track.Append((track.Count > 0 ? track.Last().tick : 0, new byte[] { 0xFF, 0x2F, 0 })))
                {
                    WriteVariableLength(body, tick - previous);
                    body.Write(data);
                    previous = tick;
                }
                stream.Write("MTrk"u8);
                WriteBigEndian(stream, (int)body.Length, 4);
                body.WriteTo(stream);
            }

            return stream.ToArray();
        }

        private static void WriteBigEndian(Stream stream, int value, int bytes)
        {
            for (var i = bytes - 1; i >= 0; i--)
            {
                stream.WriteByte((byte)(value >> (8 * i)));
            }
        }

        /// <summary>
        /// Seven bits a byte, most significant first, with the top bit set on all but the last.
        /// </summary>
        private static void WriteVariableLength(Stream stream, int value)
        {
            var shift = 28;
            while (shift > 0 && (value >> shift) == 0)
            {
                shift -= 7;
            }
            for (; shift > 0; shift -= 7)
            {
                stream.WriteByte((byte)(0x80 | ((value >> shift) & 0x7F)));
            }
            stream.WriteByte((byte)(value & 0x7F));
        }
    }
}
