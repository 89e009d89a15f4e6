/*
 * Removes or edits a score comment whose tick comes from the sender's Tag; Score.Comments is keyed
 * by that tick. Both handlers serialize on semaphoreEvent, refuse to run during playback, call
 * OperationStack.PushAsync first, and redraw only the comments view with events uninstalled under
 * semaphoreView.
 */
using System.Windows;

namespace Solrivik
{
    public partial class MainWindow : Window
    {
        private async void RemoveCommentClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                await OperationStack.PushAsync();
                // The Tag is unboxed to an int. A tick with no comment is ignored, but the view is
                // still redrawn.
                int tick = (int)(sender as FrameworkElement)!.Tag;
                if (Model.Editor.Score.Comments.ContainsKey(tick)) Model.Editor.Score.Comments.Remove(tick);
                await semaphoreView.WaitAsync();
                try { UninstallEvents(); try { UpdateViewComments(); } finally { InstallEvents(); } }
                finally { semaphoreView.Release(); }
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        private async void EditCommentClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing) { ShowMessage(Resources.Get("CannotExecute")); return; }
                await OperationStack.PushAsync();
                int tick = (int)(sender as FrameworkElement)!.Tag;
                // With no comment at the tick, no dialog opens and the view is still redrawn.
                // Cancelling the dialog returns before any change or redraw.
                if (Model.Editor.Score.Comments.TryGetValue(tick, out string? value))
                {
                    CommentSettingWindow csw = new(value) { Owner = this };
                    csw.ShowDialog();
                    if (!csw.SuccessfullyClosed) return;
                    Model.Editor.Score.Comments[tick] = csw.Comment;
                }
                await semaphoreView.WaitAsync();
                try { UninstallEvents(); try { UpdateViewComments(); } finally { InstallEvents(); } }
                finally { semaphoreView.Release(); }
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }
    }
}
