/*
 * Keeps the piano keyboard, the score and the header strips scrolled together, runs the start-up
 * sequence when the window loads, and turns keyboard shortcuts into calls on the main window. The
 * score view is the scroll master: its vertical offset moves the keyboard, and its horizontal
 * offset moves the bar-number, comment, tempo and cursor strips. On load, a backup is restored and
 * an undo entry is pushed before events and shortcuts are installed. The renderer is attached
 * before the first redraw, and then the analysis passes run in a fixed order. The nested
 * ShortcutListener wraps each shortcut in a ShortcutCommand whose body forwards to a menu, toolbar
 * or context-menu handler on MainWindow.Instance, or passes 0 to 11 to Play for the twelve note
 * keys.
 */
using System;
using System.Collections.Immutable;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Key = System.Windows.Input.Key;

namespace Solrivik
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Scrolling the keyboard only moves the score vertically. The score's own handler then
        /// writes that same vertical offset back to the keyboard.
        /// </summary>
        private void ScrollKeyboardChanged(object s, ScrollChangedEventArgs e)
        {
            scrollScore.ScrollToVerticalOffset(e.VerticalOffset);
        }

        /// <summary>
        /// The score drives both axes. The keyboard follows it vertically. The bar-number, comment,
        /// tempo and cursor strips follow it horizontally, so columns line up with the score.
        /// </summary>
        private void ScrollScoreChanged(object s, ScrollChangedEventArgs e)
        {
            scrollKeyboard.ScrollToVerticalOffset(e.VerticalOffset);
            scrollBarNumber.ScrollToHorizontalOffset(e.HorizontalOffset);
            scrollComment.ScrollToHorizontalOffset(e.HorizontalOffset);
            scrollTempo.ScrollToHorizontalOffset(e.HorizontalOffset);
            scrollCursor.ScrollToHorizontalOffset(e.HorizontalOffset);
        }
        /// <summary>
        /// Being async void, this handler returns to WPF at the first await that does not complete
        /// at once, so the rest of start-up runs in later dispatcher turns.
        /// </summary>
        private async void WindowLoaded(object s, RoutedEventArgs e)
        {
            // The backup is restored first, so the initial undo entry holds the restored score.
            RestoreBackupIfNeeded();
            // The initial undo snapshot is awaited before any events or shortcuts are installed,
            // so no user edit can be recorded ahead of it.
            await OperationStack.PushAsync();
            InstallEvents();
            InstallShortcuts();
            // The drawable must have the editor model as its source before UpdateView, or the
            // first redraw has nothing to paint.
            graphicsView.Drawable = new EditorDrawable() { Source = Model.Editor };
            UpdateView();
            // Key detection is awaited so that it finishes before the later passes start. The
            // calls that follow are made without await, in this order.
            await ExecuteKeyDetectionAndUpdateView();
            ExecuteTimeCalculationAndUpdateView();
            ExecuteChordSuggestionAndUpdateView();
            ExecuteChordDetectionAndUpdateView();
            ExecuteScoreWaveTransformAndUpdateView();
            ExecuteVerificationAndUpdateView();
            ExecuteMmlMeasureAndUpdateView();
            // The completion message is shown only after every start-up step above has been
            // called.
            ShowMessage(Resources.Get("Complete"));
        }

        /// <summary>
        /// Any mouse press that reaches the window closes the auto-complete popup, so clicking
        /// elsewhere dismisses it.
        /// </summary>
        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            AutoCompleteClose();
        }

        private partial class ShortcutListener
        {
            // SaveAsName
            public ShortcutCommand SaveAsNameCommand { get; private set; }

            // Save
            public ShortcutCommand SaveCommand { get; private set; }

            // Undo
            public ShortcutCommand UndoCommand { get; private set; }

            // Redo
            public ShortcutCommand RedoCommand { get; private set; }

            // Play
            public ShortcutCommand PlayCommand { get; private set; }

            // Rewind
            public ShortcutCommand RewindCommand { get; private set; }

            // Stop
            public ShortcutCommand StopCommand { get; private set; }

            // Back
            public ShortcutCommand BackCommand { get; private set; }

            // Next
            public ShortcutCommand NextCommand { get; private set; }

            // SelectAll
            public ShortcutCommand SelectAllCommand { get; private set; }

            // Deselect
            public ShortcutCommand DeselectCommand { get; private set; }

            // Copy
            public ShortcutCommand CopyCommand { get; private set; }

            // Cut
            public ShortcutCommand CutCommand { get; private set; }

            // Paste
            public ShortcutCommand PasteCommand { get; private set; }

            // Delete
            public ShortcutCommand DeleteCommand { get; private set; }

            // Up
            public ShortcutCommand UpCommand { get; private set; }

            // Down
            public ShortcutCommand DownCommand { get; private set; }

            // OctaveUp
            public ShortcutCommand OctaveUpCommand { get; private set; }

            // OctaveDown
            public ShortcutCommand OctaveDownCommand { get; private set; }

            // Search
            public ShortcutCommand SearchCommand { get; private set; }

            // AutoComplete
            public ShortcutCommand AutoCompleteCommand { get; private set; }

            // AutoCompleteClose
            public ShortcutCommand AutoCompleteCloseCommand { get; private set; }

            // C
            public ShortcutCommand KeyCCommand { get; private set; }

            // C#
            public ShortcutCommand KeyCSharpCommand { get; private set; }

            // D
            public ShortcutCommand KeyDCommand { get; private set; }

            // D#
            public ShortcutCommand KeyDSharpCommand { get; private set; }

            // E
            public ShortcutCommand KeyECommand { get; private set; }

            // F
            public ShortcutCommand KeyFCommand { get; private set; }

            // F#
            public ShortcutCommand KeyFSharpCommand { get; private set; }

            // G
            public ShortcutCommand KeyGCommand { get; private set; }

            // G#
            public ShortcutCommand KeyGSharpCommand { get; private set; }

            // A
            public ShortcutCommand KeyACommand { get; private set; }

            // A#
            public ShortcutCommand KeyASharpCommand { get; private set; }

            // B
            public ShortcutCommand KeyBCommand { get; private set; }

            /// <summary>
            /// Builds every command once, binding each to its body method. The properties have
            /// private setters, so these bindings stay fixed for the listener's lifetime.
            /// </summary>
            public ShortcutListener()
            {
                SaveAsNameCommand = new ShortcutCommand(SaveAsNameCommandBody);
                SaveCommand = new ShortcutCommand(SaveCommandBody);
                UndoCommand = new ShortcutCommand(UndoCommandBody);
                RedoCommand = new ShortcutCommand(RedoCommandBody);
                PlayCommand = new ShortcutCommand(PlayCommandBody);
                RewindCommand = new ShortcutCommand(RewindCommandBody);
                StopCommand = new ShortcutCommand(StopCommandBody);
                BackCommand = new ShortcutCommand(BackCommandBody);
                NextCommand = new ShortcutCommand(NextCommandBody);
                SelectAllCommand = new ShortcutCommand(SelectAllCommandBody);
                DeselectCommand = new ShortcutCommand(DeselectCommandBody);
                CopyCommand = new ShortcutCommand(CopyCommandBody);
                CutCommand = new ShortcutCommand(CutCommandBody);
                PasteCommand = new ShortcutCommand(PasteCommandBody);
                DeleteCommand = new ShortcutCommand(DeleteCommandBody);
                UpCommand = new ShortcutCommand(UpCommandBody);
                DownCommand = new ShortcutCommand(DownCommandBody);
                OctaveUpCommand = new ShortcutCommand(OctaveUpCommandBody);
                OctaveDownCommand = new ShortcutCommand(OctaveDownCommandBody);
                SearchCommand = new ShortcutCommand(SearchCommandBody);
                AutoCompleteCommand = new ShortcutCommand(AutoCompleteCommandBody);
                AutoCompleteCloseCommand = new ShortcutCommand(AutoCompleteCloseCommandBody);
                KeyCCommand = new ShortcutCommand(KeyCCommandBody);
                KeyCSharpCommand = new ShortcutCommand(KeyCSharpCommandBody);
                KeyDCommand = new ShortcutCommand(KeyDCommandBody);
                KeyDSharpCommand = new ShortcutCommand(KeyDSharpCommandBody);
                KeyECommand = new ShortcutCommand(KeyECommandBody);
                KeyFCommand = new ShortcutCommand(KeyFCommandBody);
                KeyFSharpCommand = new ShortcutCommand(KeyFSharpCommandBody);
                KeyGCommand = new ShortcutCommand(KeyGCommandBody);
                KeyGSharpCommand = new ShortcutCommand(KeyGSharpCommandBody);
                KeyACommand = new ShortcutCommand(KeyACommandBody);
                KeyASharpCommand = new ShortcutCommand(KeyASharpCommandBody);
                KeyBCommand = new ShortcutCommand(KeyBCommandBody);
            }

            #region ShortcutCommand

            /// <summary>
            /// Each ordinary body below calls the matching handler on MainWindow.Instance, passing
            /// the listener as sender and a new, empty RoutedEventArgs. Those handlers therefore
            /// run as if clicked, but their sender is not a UI element.
            /// </summary>
            private void SaveAsNameCommandBody()
            {
                // MainWindow.Instance is read at the moment the shortcut fires. If it is still
                // null then, the call throws a NullReferenceException.
                MainWindow.Instance.MenuSaveAsClicked(this, new RoutedEventArgs());
            }

            private void SaveCommandBody()
            {
                MainWindow.Instance.MenuSaveClicked(this, new RoutedEventArgs());
            }

            private void UndoCommandBody()
            {
                // Undo shares the menu path, so the shortcut and the Undo menu item behave the
                // same way.
                MainWindow.Instance.MenuUndoClicked(this, new RoutedEventArgs());
            }

            private void RedoCommandBody()
            {
                MainWindow.Instance.MenuRedoClicked(this, new RoutedEventArgs());
            }

            private void PlayCommandBody()
            {
                // Play, Rewind, Stop, Back and Next forward to toolbar handlers rather than menu
                // handlers.
                MainWindow.Instance.ToolPlayClicked(this, new RoutedEventArgs());
            }

            private void RewindCommandBody()
            {
                MainWindow.Instance.ToolRewindClicked(this, new RoutedEventArgs());
            }

            private void StopCommandBody()
            {
                MainWindow.Instance.ToolStopClicked(this, new RoutedEventArgs());
            }

            private void BackCommandBody()
            {
                // Back maps to the toolbar's Previous handler.
                MainWindow.Instance.ToolPreviousClicked(this, new RoutedEventArgs());
            }

            private void NextCommandBody()
            {
                MainWindow.Instance.ToolNextClicked(this, new RoutedEventArgs());
            }

            private void SelectAllCommandBody()
            {
                MainWindow.Instance.MenuSelectAllClicked(this, new RoutedEventArgs());
            }

            private void DeselectCommandBody()
            {
                MainWindow.Instance.MenuDeselectClicked(this, new RoutedEventArgs());
            }

            private void CopyCommandBody()
            {
                MainWindow.Instance.MenuCopyClicked(this, new RoutedEventArgs());
            }

            private void CutCommandBody()
            {
                MainWindow.Instance.MenuCutClicked(this, new RoutedEventArgs());
            }

            private void PasteCommandBody()
            {
                MainWindow.Instance.MenuPasteClicked(this, new RoutedEventArgs());
            }

            private void DeleteCommandBody()
            {
                MainWindow.Instance.MenuDeleteClicked(this, new RoutedEventArgs());
            }

            private void UpCommandBody()
            {
                // Up and Down reuse the context-menu shift handlers, so they act on whatever those
                // handlers treat as the current selection.
                MainWindow.Instance.ContextShiftUpClicked(this, new RoutedEventArgs());
            }

            private void DownCommandBody()
            {
                MainWindow.Instance.ContextShiftDownClicked(this, new RoutedEventArgs());
            }

            private void OctaveUpCommandBody()
            {
                // Octave shifts also go through the context-menu handlers.
                MainWindow.Instance.ContextOctaveUpClicked(this, new RoutedEventArgs());
            }

            private void OctaveDownCommandBody()
            {
                MainWindow.Instance.ContextOctaveDownClicked(this, new RoutedEventArgs());
            }

            private void SearchCommandBody()
            {
                MainWindow.Instance.MenuSearchClicked(this, new RoutedEventArgs());
            }

            private void AutoCompleteCommandBody()
            {
                // Auto-complete is invoked directly, with no sender or event arguments, because it
                // is a plain method rather than a click handler.
                MainWindow.Instance.AutoComplete();
            }

            private void AutoCompleteCloseCommandBody()
            {
                // This is the same close call that WindowMouseDown uses, so a key press and a
                // click both dismiss the popup.
                MainWindow.Instance.AutoCompleteClose();
            }

            #endregion

            #region KeyboardShortcutCommand

            /// <summary>
            /// The twelve note commands each pass one fixed number to Play, counting up from 0 for
            /// C to 11 for B in the order C, C#, D, D#, E, F, F#, G, G#, A, A#, B. Being async
            /// void, each returns to the shortcut caller at its first incomplete await. A second
            /// key press can therefore start another Play before the first one ends.
            /// </summary>
            private async void KeyCCommandBody()
            {
                // C is 0, the first of the twelve values.
                await Play(0);
            }

            private async void KeyCSharpCommandBody()
            {
                // C# is 1, one step above C.
                await Play(1);
            }

            private async void KeyDCommandBody()
            {
                await Play(2);
            }

            private async void KeyDSharpCommandBody()
            {
                await Play(3);
            }

            private async void KeyECommandBody()
            {
                await Play(4);
            }

            private async void KeyFCommandBody()
            {
                // F is 5. The natural notes E and F are consecutive values, since no sharp lies
                // between them.
                await Play(5);
            }

            private async void KeyFSharpCommandBody()
            {
                await Play(6);
            }

            private async void KeyGCommandBody()
            {
                await Play(7);
            }

            private async void KeyGSharpCommandBody()
            {
                await Play(8);
            }

            private async void KeyACommandBody()
            {
                await Play(9);
            }

            private async void KeyASharpCommandBody()
            {
                await Play(10);
            }

            private async void KeyBCommandBody()
            {
                // B is 11, the last value. The next C up has no command of its own here.
                await Play(11);
            }

            #endregion
        }
    }
}
