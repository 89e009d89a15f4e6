using System.Threading.Tasks;

namespace Solrivik
{
    public partial class MainWindow
    {
        private partial class ShortcutListener
        {
            /// <summary>
            /// Plays the semitone (C = 0 … B = 11) in the octave of middle C (keys 36..47, MIDI
            /// 60..71), as a click on that keyboard key does; nothing sounds while the song plays.
            /// </summary>
            private async Task Play(int semitone)
            {
                if (Model.Toolbar.Playing)
                    return;
                await Sound.PlayNoteAsync(Pitch.ToAbsoluteKey(3, semitone), Model.Editor.DefaultVolume, GetDefaultInstrument(), 2.0, 64);
            }
        }
    }
}
