namespace Solrivik
{
    public static class SoundDriver
    {
        /// <summary>
        /// The output sample rate in Hz.
        /// </summary>
        public const int Frequency = 44100;
    }
}
