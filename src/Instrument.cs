/*
 * Holds an instrument's name and one waveform per key.
 */
namespace Solrivik
{
    public class Instrument
    {
        public string Name;
        public Waveform[] Keys;
    }
}
