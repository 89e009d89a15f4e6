/*
 * Holds sample data plus its loop type, start and length.
 */
namespace Solrivik
{
    public class Waveform
    {
        public short[] Data;
        public LoopType LoopType;
        public int LoopStartIndex;
        public int LoopLength;
    }
}
