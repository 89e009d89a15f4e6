/*
 * Holds stereo audio as two arrays of 16-bit sample values plus a WAV header, and moves it to and
 * from RIFF PCM files. ReadFrom walks the chunks of a file until it has both the format and the
 * data chunk, skipping any others. It splits 8- or 16-bit mono or stereo data into the left and
 * right arrays, copying mono to both. WriteToAsync interleaves the two arrays into 16-bit stereo
 * bytes on two tasks, then writes a header from Header with both sizes recomputed, followed by the
 * samples. Header is a mutable struct field that the constructor fills with defaults.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Solrivik
{
    public class Wave
    {
        /// <summary>
        /// A field, not a property, so assignments such as Header.Channel = 2 change the stored
        /// struct in place.
        /// </summary>
        public FileHeader Header;
        /// <summary>
        /// ReadFrom always gives both arrays the same length, and WriteToAsync lays them out as
        /// left and right pairs by index.
        /// </summary>
        public short[] BodyLeft { get; set; } = new short[0];
        public short[] BodyRight { get; set; } = new short[0];

        /// <summary>
        /// Starts with empty bodies and a header for the driver's frequency, so ReadFrom keeps
        /// these values for any field a file does not supply.
        /// </summary>
        public Wave()
        {
            InitHeaderByBody(SoundDriver.Frequency);
        }

        /// <summary>
        /// Fills the header for 16-bit stereo PCM at the given rate; BytePerSec is rate times 2
        /// channels times 2 bytes, e.g. 44100 gives 176400, and DataChunkSize is the total sample
        /// count times 2 bytes.
        /// </summary>
        public void InitHeaderByBody(int samplingRate)
        {
            Header.RiffHeader = "RIFF";
            Header.FileSize = this.BodyLeft.Length + this.BodyRight.Length + 36;
            Header.WaveHeader = "WAVE";
            Header.FormatChunk = "fmt ";
            Header.FormatChunkSize = 16;
            Header.FormatID = 1;
            Header.Channel = 2;
            Header.SamplingRate = samplingRate;
            Header.BytePerSec = samplingRate * 2 * 2;
            Header.BlockSize = 4;
            Header.BitPerSample = 16;
            Header.DataChunk = "data";
            Header.DataChunkSize = (this.BodyLeft.Length + this.BodyRight.Length) * 2;
            // Only ReadFrom computes a play time.
            Header.PlayTimeMsec = 0;
        }

        /// <summary>
        /// Throws IOException when a read would pass the end of the file, so a file lacking either
        /// the format or the data chunk ends in that exception rather than a partial result.
        /// </summary>
        public static Wave ReadFrom(string filePath)
        {
            Wave wave = new Wave();
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BinaryReader r = new BinaryReader(fs);
                // The RIFF and WAVE ids and the file size are stored as read and not compared to
                // anything.
                wave.Header.RiffHeader = System.Text.Encoding.GetEncoding(20127).GetString(ReadBytes(r, 4));
                wave.Header.FileSize = BitConverter.ToInt32(ReadBytes(r, 4), 0);
                wave.Header.WaveHeader = System.Text.Encoding.GetEncoding(20127).GetString(ReadBytes(r, 4));
                bool formatChunkCompleted = false;
                bool dataChunkCompleted = false;
                // Chunks may come in any order; each pass reads one four-character id and then the
                // body of that chunk.
                while (!formatChunkCompleted || !dataChunkCompleted)
                {
                    string chunkId = Encoding.GetEncoding(20127).GetString(ReadBytes(r, 4));
                    // Ids compare case-insensitively, and the id as read is kept in the header.
                    if (chunkId.ToLower() == "fmt ")
                    {
                        wave.Header.FormatChunk = chunkId;
                        wave.Header.FormatChunkSize = BitConverter.ToInt32(ReadBytes(r, 4), 0);
                        wave.Header.FormatID = BitConverter.ToInt16(ReadBytes(r, 2), 0);
                        wave.Header.Channel = BitConverter.ToInt16(ReadBytes(r, 2), 0);
                        wave.Header.SamplingRate = BitConverter.ToInt32(ReadBytes(r, 4), 0);
                        wave.Header.BytePerSec = BitConverter.ToInt32(ReadBytes(r, 4), 0);
                        wave.Header.BlockSize = BitConverter.ToInt16(ReadBytes(r, 2), 0);
                        wave.Header.BitPerSample = BitConverter.ToInt16(ReadBytes(r, 2), 0);

                        // Format chunks longer than the 16 standard bytes carry extra fields that
                        // are skipped, e.g. a size of 18 skips 2 bytes.
                        for (int j = 16; j < wave.Header.FormatChunkSize; j++)
                            ReadBytes(r, 1);

                        formatChunkCompleted = true;
                    }
                    else if (chunkId.ToLower() == "data")
                    {
                        wave.Header.DataChunk = chunkId;
                        wave.Header.DataChunkSize = BitConverter.ToInt32(ReadBytes(r, 4), 0);
                        // Bytes per frame across all channels, e.g. 16-bit stereo gives 2 * 2 = 4;
                        // if the data chunk comes before the format chunk, the constructor's
                        // 16-bit stereo defaults are used.
                        int frameSize = wave.Header.BitPerSample / 8 * wave.Header.Channel;
                        // The size must fit in what remains of the file, so a damaged size cannot
                        // allocate huge arrays or read past the end.
                        if (frameSize <= 0 || wave.Header.DataChunkSize < 0 || wave.Header.DataChunkSize > r.BaseStream.Length - r.BaseStream.Position)
                            throw new InvalidDataException();
                        // One entry per frame, e.g. 4000 bytes of 16-bit stereo give 1000 entries
                        // per channel; a partial trailing frame is dropped by the integer
                        // division.
                        wave.BodyLeft = new short[wave.Header.DataChunkSize / frameSize];
                        wave.BodyRight = new short[wave.Header.DataChunkSize / frameSize];

                        // Only 16-bit and 8-bit data with one or two channels is decoded; any
                        // other combination leaves both arrays filled with zeros.
                        if (wave.Header.BitPerSample == 16)
                        {
                            byte[] data = ReadBytes(r, wave.Header.DataChunkSize);
                            if (wave.Header.Channel == 1)
                            {
                                for (int j = 0, k = 0; j < data.Length && k < wave.BodyLeft.Length; j += 2, k++)
                                {
                                    // Mono samples go to both channels, so both arrays hold the
                                    // same signal.
                                    wave.BodyLeft[k] = wave.BodyRight[k] = BitConverter.ToInt16(data, j);
                                }
                            }
                            else if (wave.Header.Channel == 2)
                            {
                                // Stereo frames are interleaved left then right, so left samples
                                // sit at byte offsets 0, 4, 8 and right ones at 2, 6, 10.
                                for (int j = 0, k = 0; j < data.Length && k < wave.BodyLeft.Length; j += 4, k++)
                                {
                                    wave.BodyLeft[k] = BitConverter.ToInt16(data, j);
                                }
                                for (int j = 2, k = 0; j < data.Length && k < wave.BodyRight.Length; j += 4, k++)
                                {
                                    wave.BodyRight[k] = BitConverter.ToInt16(data, j);
                                }
                            }
                        }
                        else if (wave.Header.BitPerSample == 8)
                        {
                            byte[] data = ReadBytes(r, wave.Header.DataChunkSize);
                            if (wave.Header.Channel == 1)
                            {
                                for (int j = 0, k = 0; j < data.Length && k < wave.BodyLeft.Length; j++, k++)
                                {
                                    // Each byte is stored as a sample value from 0 to 255.
                                    wave.BodyLeft[k] = wave.BodyRight[k] = data[j];
                                }
                            }
                            else if (wave.Header.Channel == 2)
                            {
                                // 8-bit stereo frames alternate left and right bytes, so left
                                // takes even offsets and right odd ones.
                                for (int j = 0, k = 0; j < data.Length && k < wave.BodyLeft.Length; j += 2, k++)
                                {
                                    wave.BodyLeft[k] = data[j];
                                }
                                for (int j = 1, k = 0; j < data.Length && k < wave.BodyRight.Length; j += 2, k++)
                                {
                                    wave.BodyRight[k] = data[j];
                                }
                            }
                        }

                        // Duration from frame count and rate, e.g. 88200 frames at 44100 Hz give
                        // 2000 ms; the double division keeps fractions until the final truncation.
                        wave.Header.PlayTimeMsec = (int)((double)wave.BodyLeft.Length / wave.Header.SamplingRate * 1000);
                        dataChunkCompleted = true;
                    }
                    else 
                    {
                        // An unknown chunk is skipped using its 4-byte size, plus the pad byte
                        // that follows an odd size. Non-positive sizes skip nothing, so the next
                        // 4 bytes are read as a chunk id.
                        byte[] sizeBytes = ReadBytes(r, 4);
                        if (sizeBytes.Length == 4) 
                        {
                            int size = BitConverter.ToInt32(sizeBytes, 0);
                            if (0 < size) 
                                ReadBytes(r, size + size % 2);
                        }
                    }
                }
            }
            return wave;
        }

        /// <summary>
        /// Reads exactly size bytes or throws IOException, so callers never receive a short array
        /// at the end of the stream, and a negative size is rejected before reading.
        /// </summary>
        private static byte[] ReadBytes(BinaryReader binReader, int size)
        {
            if (0 <= size && binReader.BaseStream.Position + size <= binReader.BaseStream.Length)
                return binReader.ReadBytes(size);
            else
                throw new IOException();
        }

        /// <summary>
        /// The header's format fields are written as stored, while both size fields are recomputed
        /// from the sample data, so Header.FileSize and Header.DataChunkSize are not used here.
        /// </summary>
        public async Task WriteToAsync(Stream stream)
        {
            byte[] bytes = new byte[(BodyLeft.Length + BodyRight.Length) * 2];
            // Bodyを半分に分けて各々スレッドで処理する

            var t1 = Task.Run(() =>
            {
                for (int i = 0; i < BodyLeft.Length; i++)
                {
                    var byteArray = BitConverter.GetBytes(BodyLeft[i]);
                    for (int j = 0; j < byteArray.Length; j++)
                    {
                        // Frame i occupies bytes 4i to 4i+3, left sample first, e.g. i = 1 puts
                        // left at 4 and 5 and right at 6 and 7; the two tasks touch disjoint
                        // bytes, so they need no locking.
                        bytes[i * 2 * 2 + j] = byteArray[j];
                    }
                }
            });
            var t2 = Task.Run(() =>
            {
                for (int i = 0; i < BodyRight.Length; i++)
                {
                    var byteArray = BitConverter.GetBytes(BodyRight[i]);
                    for (int j = 0; j < byteArray.Length; j++)
                    {
                        bytes[2 + i * 2 * 2 + j] = byteArray[j];
                    }
                }
            });
            // The byte array must be complete before any of it is written.
            await Task.WhenAll(t1, t2);

            WriteString(stream, Header.RiffHeader);
            // 36 counts the bytes after this size field up to the samples: 4 for the WAVE id, 8
            // for the format chunk header, 16 for its body and 8 for the data chunk header.
            WriteUint(stream, 4, (uint)bytes.Length + 36);
            WriteString(stream, Header.WaveHeader);
            WriteString(stream, Header.FormatChunk);
            // Only the 16 bytes of the plain PCM fields follow, whatever size the read chunk had.
            WriteUint(stream, 4, 16);
            WriteUint(stream, 2, (uint)Header.FormatID);
            WriteUint(stream, 2, (uint)Header.Channel);
            WriteUint(stream, 4, (uint)Header.SamplingRate);
            WriteUint(stream, 4, (uint)Header.BytePerSec);
            WriteUint(stream, 2, (uint)Header.BlockSize);
            WriteUint(stream, 2, (uint)Header.BitPerSample);
            WriteString(stream, Header.DataChunk);
            WriteUint(stream, 4, (uint)bytes.Length);

            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes ASCII bytes with no length prefix or terminator, so each id must already be four
        /// characters for the header layout to hold.
        /// </summary>
        private static void WriteString(Stream stream, string s)
        {
            byte[] bs = Encoding.ASCII.GetBytes(s);
            stream.Write(bs, 0, bs.Length);
        }

        /// <summary>
        /// Writes the first length bytes of BitConverter's output, which on a little-endian machine
        /// are the low-order bytes, e.g. length 2 with value 16 writes 0x10 0x00.
        /// </summary>
        private static void WriteUint(Stream stream, int length, uint value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            stream.Write(bytes, 0, length);
        }

        /// <summary>
        /// Field layout of a plain PCM WAV header, plus PlayTimeMsec, which is never written to
        /// files.
        /// </summary>
        public struct FileHeader
        {
            public string RiffHeader;
            public int FileSize;
            public string WaveHeader;
            public string FormatChunk;
            public int FormatChunkSize;
            public short FormatID;
            public short Channel;
            public int SamplingRate;
            public int BytePerSec;
            public short BlockSize;
            public short BitPerSample;
            public string DataChunk; //＝"data"
            public int DataChunkSize;
            public int PlayTimeMsec;
        }
    }
}
