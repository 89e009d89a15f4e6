/*
 * Builds the item lists for the two editor context menus: one for a right-click on a note and one
 * for a right-click on empty background. Each method returns a new list of UIElements rather than
 * a menu, so the caller decides where the items are placed. Both hold semaphoreEvent for the whole
 * build, so the selection, part list and playing flag they read stay unchanged while other
 * handlers that take the same semaphore wait. The finally block releases it even if building
 * throws. Items that act on the clicked note carry its Location in Tag, and part-change items
 * carry the part index, for their click handlers to read back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Solrivik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the note menu for the note at location, or an empty list when NoteOf finds no
        /// note there. Every item that can change the score is disabled while Model.Toolbar.Playing
        /// is true.
        /// </summary>
        private async Task<List<UIElement>> EditorNoteContextMenuOpening(Location location)
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                List<UIElement> ret = [];
                Note? n = NoteOf(location);
                // An early return with an empty list still passes through the finally block, so
                // the semaphore is released.
                if (n == null) return ret;

                TextBlock volumeLabel = new()
                { Text = Resources.Get("Volume"), Margin = new(0, 0, 5, 0) };

                // The number shows the note's volume as it was when the menu opened.
                TextBlock tbNumber = new()
                { Text = n.Volume.ToString() };

                // A range of 0 to 15 with snapping to ticks of 1 means the slider only produces
                // whole volumes from 0 to 15. The location in Tag lets the ValueChanged handler
                // find the note.
                Slider sldVolume = new()
                { Minimum = 0, Maximum = 15, TickFrequency = 1, IsSnapToTickEnabled = true, Value = n.Volume, Width = 150, Margin = new(0, 0, 5, 0), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                sldVolume.ValueChanged += ContextVolumeChanged;

                StackPanel volumeRow = new() { Orientation = Orientation.Horizontal };
                // The children are added in this order, so the row reads label, slider, number
                // from left to right.
                volumeRow.Children.Add(volumeLabel); volumeRow.Children.Add(sldVolume); volumeRow.Children.Add(tbNumber);
                ret.Add(volumeRow);

                ret.Add(new Separator());

                // Select All needs no selection, only that playback is stopped.
                MenuItem selectAllItem = new()
                { Header = Resources.Get("SelectAll"), IsEnabled = !Model.Toolbar.Playing };
                selectAllItem.Click += MenuSelectAllClicked;
                selectAllItem.Icon = new Image() { Source = Resources.GetIcon("selectAllMenu.png") };
                ret.Add(selectAllItem);

                // Select Part, Before and After carry the clicked location in Tag, because they
                // select relative to that note rather than to the current selection.
                MenuItem selectPartItem = new()
                { Header = Resources.Get("SelectPart"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                selectPartItem.Click += ContextSelectPartClicked;
                selectPartItem.Icon = new Image() { Source = Resources.GetIcon("selectPart.png") };
                ret.Add(selectPartItem);

                MenuItem selectBeforeItem = new()
                { Header = Resources.Get("SelectBefore"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                selectBeforeItem.Click += ContextSelectBeforeClicked;
                selectBeforeItem.Icon = new Image() { Source = Resources.GetIcon("selectBefore.png") };
                ret.Add(selectBeforeItem);

                MenuItem selectAfterItem = new()
                { Header = Resources.Get("SelectAfter"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                selectAfterItem.Click += ContextSelectAfterClicked;
                selectAfterItem.Icon = new Image() { Source = Resources.GetIcon("selectAfter.png") };
                ret.Add(selectAfterItem);

                // Deselect is enabled only when some note is selected and playback is stopped.
                MenuItem deselectItem = new()
                { Header = Resources.Get("Deselect"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                deselectItem.Click += MenuDeselectClicked;
                deselectItem.Icon = new Image() { Source = Resources.GetIcon("deselectMenu.png") };
                ret.Add(deselectItem);

                ret.Add(new Separator());

                // Copy is the only item in this menu that stays enabled during playback; it needs
                // only a selection.
                MenuItem copyItem = new()
                { Header = Resources.Get("Copy"), IsEnabled = AnyNoteSelected() };
                copyItem.Click += MenuCopyClicked;
                copyItem.Icon = new Image() { Source = Resources.GetIcon("copyMenu.png") };
                ret.Add(copyItem);

                MenuItem cutItem = new()
                { Header = Resources.Get("Cut"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                cutItem.Click += MenuCutClicked;
                cutItem.Icon = new Image() { Source = Resources.GetIcon("cutMenu.png") };
                ret.Add(cutItem);

                // Paste needs no selection, and the clipboard contents are not checked here.
                MenuItem pasteItem = new()
                { Header = Resources.Get("Paste"), IsEnabled = !Model.Toolbar.Playing };
                pasteItem.Click += MenuPasteClicked;
                pasteItem.Icon = new Image() { Source = Resources.GetIcon("pasteMenu.png") };
                ret.Add(pasteItem);

                MenuItem deleteItem = new()
                { Header = Resources.Get("Delete"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                deleteItem.Click += MenuDeleteClicked;
                deleteItem.Icon = new Image() { Source = Resources.GetIcon("deleteMenu.png") };
                ret.Add(deleteItem);

                ret.Add(new Separator());

                // Adds one item per part, in score order. The header fills the PartChange format
                // string with the part's name, the icon is a 10 by 10 circle painted from the
                // part's colour, and Tag holds the index (the third part gets Tag 2).
                for (var i = 0; i < Model.Editor.Score.Parts.Count; i++)
                {
                    MenuItem partChangeItem = new()
                    { Header = string.Format(Resources.Get("PartChange"), Model.Editor.Score.Parts[i].Name) };
                    partChangeItem.Icon = new Ellipse() { Fill = GradationBrush.From(Model.Editor.Score.Parts[i].Color), Width = 10, Height = 10 };
                    partChangeItem.Tag = i;
                    // AnyNoteSelected is evaluated again for every part item.
                    partChangeItem.IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing;
                    partChangeItem.Click += ContextPartChangeClicked;
                    ret.Add(partChangeItem);
                }

                ret.Add(new Separator());

                // The shift and octave items have no Tag, because they act on the current
                // selection and not on the clicked note.
                MenuItem shiftUpItem = new()
                { Header = Resources.Get("ShiftUp"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                shiftUpItem.Click += ContextShiftUpClicked;
                ret.Add(shiftUpItem);
                MenuItem shiftDownItem = new()
                { Header = Resources.Get("ShiftDown"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                shiftDownItem.Click += ContextShiftDownClicked;
                ret.Add(shiftDownItem);
                MenuItem octaveUpItem = new()
                { Header = Resources.Get("OctaveUp"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                octaveUpItem.Click += ContextOctaveUpClicked;
                ret.Add(octaveUpItem);
                MenuItem octaveDownItem = new()
                { Header = Resources.Get("OctaveDown"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                octaveDownItem.Click += ContextOctaveDownClicked;
                ret.Add(octaveDownItem);

                ret.Add(new Separator());

                // The search items carry the clicked location, so each search starts from the note
                // that was right-clicked.
                MenuItem searchAsHighestItem = new()
                { Header = Resources.Get("SearchAsHighest"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                searchAsHighestItem.Click += ContextSearchAsHighestClicked;
                ret.Add(searchAsHighestItem);
                MenuItem searchAsLowestItem = new()
                { Header = Resources.Get("SearchAsLowest"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                searchAsLowestItem.Click += ContextSearchAsLowestClicked;
                ret.Add(searchAsLowestItem);
                MenuItem searchChordMatchesItem = new()
                { Header = Resources.Get("SearchChordMatches"), Tag = location, IsEnabled = !Model.Toolbar.Playing };
                searchChordMatchesItem.Click += SearchChordMatchClicked;
                ret.Add(searchChordMatchesItem);

                // The list is returned first, and then the finally block releases semaphoreEvent.
                return ret;
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Returns the background menu. It is the note menu without the volume row, the
        /// select-relative items, the octave items and the search items, since no note is under the
        /// pointer. Items shared with the note menu use the same enabled rules.
        /// </summary>
        private async Task<List<UIElement>> EditorBackgroundContextMenuOpening()
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                List<UIElement> ret = [];
                MenuItem selectAllItem = new()
                { Header = Resources.Get("SelectAll"), IsEnabled = !Model.Toolbar.Playing };
                selectAllItem.Click += MenuSelectAllClicked;
                selectAllItem.Icon = new Image() { Source = Resources.GetIcon("selectAllMenu.png") };
                ret.Add(selectAllItem);

                MenuItem deselectItem = new()
                { Header = Resources.Get("Deselect"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                deselectItem.Click += MenuDeselectClicked;
                deselectItem.Icon = new Image() { Source = Resources.GetIcon("deselectMenu.png") };
                ret.Add(deselectItem);

                ret.Add(new Separator());

                MenuItem copyItem = new()
                { Header = Resources.Get("Copy"), IsEnabled = AnyNoteSelected() };
                copyItem.Click += MenuCopyClicked;
                copyItem.Icon = new Image() { Source = Resources.GetIcon("copyMenu.png") };
                ret.Add(copyItem);

                MenuItem cutItem = new()
                { Header = Resources.Get("Cut"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                cutItem.Click += MenuCutClicked;
                cutItem.Icon = new Image() { Source = Resources.GetIcon("cutMenu.png") };
                ret.Add(cutItem);

                MenuItem pasteItem = new()
                { Header = Resources.Get("Paste"), IsEnabled = !Model.Toolbar.Playing };
                pasteItem.Click += MenuPasteClicked;
                pasteItem.Icon = new Image() { Source = Resources.GetIcon("pasteMenu.png") };
                ret.Add(pasteItem);

                MenuItem deleteItem = new()
                { Header = Resources.Get("Delete"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                deleteItem.Click += MenuDeleteClicked;
                deleteItem.Icon = new Image() { Source = Resources.GetIcon("deleteMenu.png") };
                ret.Add(deleteItem);

                ret.Add(new Separator());

                // Builds the same per-part items as the note menu, with the part index in Tag.
                for (var i = 0; i < Model.Editor.Score.Parts.Count; i++)
                {
                    MenuItem partChangeItem = new()
                    { Header = string.Format(Resources.Get("PartChange"), Model.Editor.Score.Parts[i].Name) };
                    partChangeItem.Icon = new Ellipse() { Fill = GradationBrush.From(Model.Editor.Score.Parts[i].Color), Width = 10, Height = 10 };
                    partChangeItem.Tag = i;
                    partChangeItem.IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing;
                    partChangeItem.Click += ContextPartChangeClicked;
                    ret.Add(partChangeItem);
                }

                ret.Add(new Separator());

                MenuItem shiftUpItem = new()
                { Header = Resources.Get("ShiftUp"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                shiftUpItem.Click += ContextShiftUpClicked;
                ret.Add(shiftUpItem);
                MenuItem shiftDownItem = new()
                { Header = Resources.Get("ShiftDown"), IsEnabled = AnyNoteSelected() && !Model.Toolbar.Playing };
                shiftDownItem.Click += ContextShiftDownClicked;
                ret.Add(shiftDownItem);

                return ret;
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }
    }
}
