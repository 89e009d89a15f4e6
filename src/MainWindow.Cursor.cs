/*
 * When a drag of the cursor starts, plays the notes under the cursor as one chord, skipping notes
 * whose part is not found or is muted.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Solrivik
{
    public partial class MainWindow : Window
    {
        private async void CursorDragStarted(object sender, DragStartedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                List<int> chord = [], volume = [];
                List<string> instrument = [];
                List<int> panpot = [];
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                // The four lists are filled together, so the same index in each describes the same
                // note.
                foreach (NoteAndLocation nal in BucketModel.GetNotesOnCursor(Model.Editor))
                {
                    Part? part = PartOf(nal.Location);
                    if (part != null && !part.Mute)
                    { chord.Add(nal.Note.Key); volume.Add(nal.Note.Volume); instrument.Add(part.Instrument); panpot.Add(part.Panpot); }
                }
                // The chord is awaited while semaphoreEvent is held, so other handlers wait until
                // PlayChordAsync completes. It is called even when every list is empty.
                await Sound.PlayChordAsync(chord, volume, instrument, panpot);
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }
    }
}
