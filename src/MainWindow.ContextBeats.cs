/*
 * Handles the context-menu commands that set or remove a beat at a bar. The bar number arrives in
 * the MenuItem's Tag and is converted to a tick with BucketModel.BarToTick; Score.Beats is keyed
 * by that tick. Each handler serializes on semaphoreEvent, refuses to run during playback, and
 * calls OperationStack.PushAsync before changing the score. It then passes the score to
 * CeilingPartsLengthToBarSize, rebuilds the editor view under semaphoreView, and starts the time,
 * wave and MML recalculations.
 */
using System.Windows;
using System.Windows.Controls;

namespace Solrivik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Asks for a beat in a dialog and stores it at the clicked bar's tick. If the dialog is
        /// cancelled, nothing is changed or redrawn.
        /// </summary>
        private async void ChangeBeatClicked(object sender, RoutedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                await OperationStack.PushAsync();
                BeatSettingWindow bsw = new() { Owner = this };
                bsw.ShowDialog();
                if (!bsw.SuccessfullyClosed) return;
                int tick = BucketModel.BarToTick((int)((sender as MenuItem)!.Tag), Model.Editor.Score);
                // An existing beat at that tick is replaced; otherwise a new entry is added.
                if (Model.Editor.Score.Beats.ContainsKey(tick)) Model.Editor.Score.Beats[tick] = bsw.Beat;
                else Model.Editor.Score.Beats.Add(tick, bsw.Beat);
                BucketModel.CeilingPartsLengthToBarSize(Model.Editor.Score);
                await semaphoreView.WaitAsync();
                // Events are removed while UpdateViewEditor rebuilds the view, and the inner
                // finally reinstalls them even if the update throws.
                try { UninstallEvents(); try { UpdateViewEditor(); } finally { InstallEvents(); } }
                finally { semaphoreView.Release(); }
                // These three calls are not awaited, so semaphoreEvent is released without waiting
                // for them to finish.
                ExecuteTimeCalculationAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Removes the beat at the clicked bar. At tick 0 it never removes anything and instead
        /// asks for a replacement beat.
        /// </summary>
        private async void RemoveBeatClicked(object sender, RoutedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                await OperationStack.PushAsync();
                int tick = BucketModel.BarToTick((int)((sender as MenuItem)!.Tag), Model.Editor.Score);
                // Bar 0 maps to tick 0, where the beat is overwritten through the dialog rather
                // than deleted.
                if (tick == 0)
                {
                    BeatSettingWindow bsw = new() { Owner = this };
                    bsw.ShowDialog();
                    if (bsw.SuccessfullyClosed) Model.Editor.Score.Beats[0] = bsw.Beat;
                    else return;
                }
                else
                {
                    // If no beat exists at this tick, the handler returns without touching part
                    // lengths or the view.
                    if (Model.Editor.Score.Beats.ContainsKey(tick)) Model.Editor.Score.Beats.Remove(tick);
                    else return;
                }
                BucketModel.CeilingPartsLengthToBarSize(Model.Editor.Score);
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
    }
}
