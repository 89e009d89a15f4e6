using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Solrivik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the context menu for a right-click on a note; returns an empty list when no note
        /// is found at the location, so no menu items are shown.
        /// </summary>
        private async Task<List<UIElement>> EditorNoteContextMenuOpening(Location location)
        {
            // Held while the items are built so that the selection and playing state they read do
            // not change partway through.
            await semaphoreEvent.WaitAsync();
            try
            {
                List<UIElement> ret = [];
                Note? n = NoteOf(location);
                if (n == null) return ret;

                TextBlock tb1 = new()
                { Text = Resources.Get("Volume"), Margin = new(0, 0, 5, 0) };

                TextBlock tbNumber = new()
                { Text = n.Volume.ToString() };

                // The slider snaps to whole steps from 0 to 15. Tag carries the location so the
                // change handler can find the same note again.
                Slider sldVolume = new()
                { Minimum = 0, Maximum = 15, TickFrequency = 1, IsSnapToTickEnabled = true, Value = n.Volume, Width = 150, Margin = new(0, 0, 5, 0), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                sldVolume.ValueChanged += ContextVolumeChanged;

                StackPanel sp1 = new() { Orientation = Orientation.Horizontal };
                sp1.Children.Add(tb1); sp1.Children.Add(sldVolume); sp1.Children.Add(tbNumber);
                ret.Add(sp1);

                ret.Add(new Separator());

                MenuItem mi0 = new()
                { Header = Resources.Get("SelectAll"), IsEnabled = !Model.Toolbar.Playing };
                mi0.Click += MenuSelectAllClicked;
                mi0.Icon = new Image() { Source = Resources.GetIcon("selectAllMenu.png") };
                ret.Add(mi0);

                MenuItem mi1 = new()
                { Header = Resources.Get("SelectPart"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                mi1.Click += ContextSelectPartClicked;
                mi1.Icon = new Image() { Source = Resources.GetIcon("selectPart.png") };
                ret.Add(mi1);

                MenuItem mi1_2 = new()
                { Header = Resources.Get("SelectBefore"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                mi1_2.Click += ContextSelectBeforeClicked;
                mi1_2.Icon = new Image() { Source = Resources.GetIcon("selectBefore.png") };
                ret.Add(mi1_2);

                MenuItem mi1_3 = new()
                { Header = Resources.Get("SelectAfter"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                mi1_3.Click += ContextSelectAfterClicked;
                mi1_3.Icon = new Image() { Source = Resources.GetIcon("selectAfter.png") };
                ret.Add(mi1_3);

                MenuItem mi2 = new()
                { Header = Resources.Get("Deselect"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi2.Click += MenuDeselectClicked;
                mi2.Icon = new Image() { Source = Resources.GetIcon("deselectMenu.png") };
                ret.Add(mi2);

                ret.Add(new Separator());

                // Copy stays enabled during playback because it does not modify the score; every
                // other editing item is disabled while playing.
                MenuItem mi5 = new()
                { Header = Resources.Get("Copy"), IsEnabled = AnyNoteSelected() };
                mi5.Click += MenuCopyClicked;
                mi5.Icon = new Image() { Source = Resources.GetIcon("copyMenu.png") };
                ret.Add(mi5);

                MenuItem mi4 = new()
                { Header = Resources.Get("Cut"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi4.Click += MenuCutClicked;
                mi4.Icon = new Image() { Source = Resources.GetIcon("cutMenu.png") };
                ret.Add(mi4);

                MenuItem mi3 = new()
                { Header = Resources.Get("Paste"), IsEnabled = !Model.Toolbar.Playing };
                mi3.Click += MenuPasteClicked;
                mi3.Icon = new Image() { Source = Resources.GetIcon("pasteMenu.png") };
                ret.Add(mi3);

                MenuItem mi6 = new()
                { Header = Resources.Get("Delete"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi6.Click += MenuDeleteClicked;
                mi6.Icon = new Image() { Source = Resources.GetIcon("deleteMenu.png") };
                ret.Add(mi6);

                ret.Add(new Separator());

                // One item per part. Tag holds the part's index, so the handler resolves the part
                // by position; this holds only while the part list is unchanged.
                for (var i = 0; i < Model.Editor.Score.Parts.Count; i++)
                {
                    MenuItem mi7 = new()
                    { Header = string.Format(Resources.Get("PartChange"), Model.Editor.Score.Parts[i].Name) };
                    mi7.Icon = new Ellipse() { Fill = GradationBrush.From(Model.Editor.Score.Parts[i].Color), Width = 10, Height = 10 };
                    mi7.Tag = i;
                    mi7.IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing;
                    mi7.Click += ContextPartChangeClicked;
                    ret.Add(mi7);
                }

                ret.Add(new Separator());

                MenuItem mi8 = new()
                { Header = Resources.Get("ShiftUp"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi8.Click += ContextShiftUpClicked;
                ret.Add(mi8);
                MenuItem mi9 = new()
                { Header = Resources.Get("ShiftDown"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi9.Click += ContextShiftDownClicked;
                ret.Add(mi9);
                MenuItem mi10 = new()
                { Header = Resources.Get("OctaveUp"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi10.Click += ContextOctaveUpClicked;
                ret.Add(mi10);
                MenuItem mi11 = new()
                { Header = Resources.Get("OctaveDown"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi11.Click += ContextOctaveDownClicked;
                ret.Add(mi11);

                ret.Add(new Separator());

                // These search items carry the clicked location, so they work from that note even
                // when nothing is selected.
                MenuItem mi12 = new()
                { Header = Resources.Get("SearchAsHighest"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                mi12.Click += ContextSearchAsHighestClicked;
                ret.Add(mi12);
                MenuItem mi13 = new()
                { Header = Resources.Get("SearchAsLowest"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                mi13.Click += ContextSearchAsLowestClicked;
                ret.Add(mi13);
                MenuItem mi14 = new()
                { Header = Resources.Get("SearchChordMatches"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                mi14.Click += SearchChordMatchClicked;
                ret.Add(mi14);

                return ret;
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Builds the menu for a right-click on empty space. It mirrors the note menu but leaves
        /// out the volume row, the location-based select and search items, and the octave shifts,
        /// since no note is under the cursor.
        /// </summary>
        private async Task<List<UIElement>> EditorBackgroundContextMenuOpening()
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                List<UIElement> ret = [];
                MenuItem mi0 = new()
                { Header = Resources.Get("SelectAll"), IsEnabled = !Model.Toolbar.Playing };
                mi0.Click += MenuSelectAllClicked;
                mi0.Icon = new Image() { Source = Resources.GetIcon("selectAllMenu.png") };
                ret.Add(mi0);

                MenuItem mi2 = new()
                { Header = Resources.Get("Deselect"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi2.Click += MenuDeselectClicked;
                mi2.Icon = new Image() { Source = Resources.GetIcon("deselectMenu.png") };
                ret.Add(mi2);

                ret.Add(new Separator());

                MenuItem mi5 = new()
                { Header = Resources.Get("Copy"), IsEnabled = AnyNoteSelected() };
                mi5.Click += MenuCopyClicked;
                mi5.Icon = new Image() { Source = Resources.GetIcon("copyMenu.png") };
                ret.Add(mi5);

                MenuItem mi4 = new()
                { Header = Resources.Get("Cut"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi4.Click += MenuCutClicked;
                mi4.Icon = new Image() { Source = Resources.GetIcon("cutMenu.png") };
                ret.Add(mi4);

                MenuItem mi3 = new()
                { Header = Resources.Get("Paste"), IsEnabled = !Model.Toolbar.Playing };
                mi3.Click += MenuPasteClicked;
                mi3.Icon = new Image() { Source = Resources.GetIcon("pasteMenu.png") };
                ret.Add(mi3);

                MenuItem mi6 = new()
                { Header = Resources.Get("Delete"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi6.Click += MenuDeleteClicked;
                mi6.Icon = new Image() { Source = Resources.GetIcon("deleteMenu.png") };
                ret.Add(mi6);

                ret.Add(new Separator());

                for (var i = 0; i < Model.Editor.Score.Parts.Count; i++)
                {
                    MenuItem mi7 = new()
                    { Header = string.Format(Resources.Get("PartChange"), Model.Editor.Score.Parts[i].Name) };
                    mi7.Icon = new Ellipse() { Fill = GradationBrush.From(Model.Editor.Score.Parts[i].Color), Width = 10, Height = 10 };
                    mi7.Tag = i;
                    mi7.IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing;
                    mi7.Click += ContextPartChangeClicked;
                    ret.Add(mi7);
                }

                ret.Add(new Separator());

                MenuItem mi8 = new()
                { Header = Resources.Get("ShiftUp"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi8.Click += ContextShiftUpClicked;
                ret.Add(mi8);
                MenuItem mi9 = new()
                { Header = Resources.Get("ShiftDown"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                mi9.Click += ContextShiftDownClicked;
                ret.Add(mi9);

                return ret;
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }
    }
}
