/*
 * Lets the user change tempos by dragging an EditorTempo marker vertically, and handles the
 * context commands that remove a tempo, change one, or change them all. A drag runs in three
 * steps. DragStarted stores the marker's tempo in tempoBeforeChange and calls PushAsync. DragDelta
 * computes the new tempo from that stored value and the drag offset and writes it to Score.Tempos.
 * DragCompleted runs the recalculations. All handlers serialize on semaphoreEvent and do nothing
 * during playback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Solrivik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// tempoBeforeChange is the base for every delta in this drag. During playback it is not
        /// updated, and the delta and completion handlers return early as well.
        /// </summary>
        private async void TempoDragStarted(object sender, DragStartedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                tempoBeforeChange = (sender as EditorTempo)!.Tempo;
                await OperationStack.PushAsync();
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        private async void TempoDragDelta(object sender, DragDeltaEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) return;
                EditorTempo et = (sender as EditorTempo)!;
                // Top is reset to 0 right after it is read, so the marker stays in place and top
                // equals this event's VerticalChange.
                Canvas.SetTop(et, Canvas.GetTop(et) + e.VerticalChange);
                double top = Canvas.GetTop(et);
                Canvas.SetTop(et, 0);
                // Ten pixels equal one tempo step, and the sum is truncated. Dragging up 50 from
                // 120 gives 125; dragging down 7 gives 119.3, which becomes 119. The result is
                // then clamped to 32 through 255.
                int tempo = (int)((-top) / 10 + tempoBeforeChange);
                if (tempo > 255) tempo = 255;
                else if (tempo < 32) tempo = 32;
                // The map is written only when the tempo actually changes. The entry is removed
                // before Add so the same tick can be added again with the new value.
                if (et.Tempo != tempo)
                {
                    Model.Editor.Score.Tempos.Remove(et.Tick);
                    Model.Editor.Score.Tempos.Add(et.Tick, tempo);
                    et.Tempo = tempo;
                }
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        private async void TempoDragCompleted(object sender, DragCompletedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) return;
                // Only the time calculation is awaited here; the wave and MML updates are started
                // without waiting.
                await ExecuteTimeCalculationAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Removes the tempo at the tick in Tag. If no tempo is left at tick 0, one of 120 is added
        /// there, so removing the first tempo resets it to 120.
        /// </summary>
        private async void RemoveTempoClicked(object sender, RoutedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                await OperationStack.PushAsync();
                Model.Editor.Score.Tempos.Remove((int)((sender as MenuItem)!.Tag));
                if (!Model.Editor.Score.Tempos.ContainsKey(0)) Model.Editor.Score.Tempos.Add(0, 120);
                await semaphoreView.WaitAsync();
                try { UninstallEvents(); try { UpdateViewEditor(); } finally { InstallEvents(); } }
                finally { semaphoreView.Release(); }
                ExecuteTimeCalculationAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        private async void ChangeTempoClicked(object sender, RoutedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                await OperationStack.PushAsync();
                // The dialog receives the tick. Its result is not checked here, so only the tempos
                // view is redrawn and the recalculations run whether or not anything changed.
                new TempoInputWindow((int)((sender as MenuItem)!.Tag)) { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try { UninstallEvents(); try { UpdateViewTempos(); } finally { InstallEvents(); } }
                finally { semaphoreView.Release(); }
                ExecuteTimeCalculationAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        private async void ChangeAllTempoClicked(object sender, RoutedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                await OperationStack.PushAsync();
                // Same flow as ChangeTempoClicked, but the dialog is given no tick.
                new TempoAllChangeWindow() { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try { UninstallEvents(); try { UpdateViewTempos(); } finally { InstallEvents(); } }
                finally { semaphoreView.Release(); }
                ExecuteTimeCalculationAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }
    }
}
