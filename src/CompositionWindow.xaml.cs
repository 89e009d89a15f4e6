/*
 * Builds a chord-based song sketch in a tabbed window and appends it as new parts to the main
 * editor's score. The parts of the chosen song format are named lists of chord slots, one slot per
 * bar, and are edited through a part/slot cursor. `ExplodeProgressions` repeats those parts in the
 * format's order, `CreateScore` turns the resulting list into a `Score` with one part per chord
 * voice, and `UpdateView` redraws the slot panels, the bar header and the preview canvas from that
 * state. Every UI handler runs under one semaphore so their awaits cannot interleave. Playback
 * sets volatile flags that a background loop polls to move the cursor, and pause or stop only
 * clear those flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Solrivik
{
    /// <summary>
    /// CompositionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CompositionWindow : Window
    {
        /// <summary>
        /// Converts ticks to canvas pixels (pixels = ticks × 0.17); dividing by it goes the other
        /// way, so a cursor at x = 81.6 px is tick 480.
        /// </summary>
        private const float CanvasPixelsToTickScale = 0.17f;

        /// <summary>
        /// Each entry is (display name, chord slots), and a null slot is an empty bar. All parts
        /// always hold the same number of slots: they are created at one length, resized together,
        /// and edited only in ways that keep the count. The navigation and playback code depends on
        /// this, because it reads the first part's count as the length of every part.
        /// </summary>
        private List<(string, List<Chord?>)> progressions = [];
        /// <summary>
        /// Part and slot under the edit cursor, used to index `progressions` and that part's list;
        /// the constructor sets both to 0 before anything reads them.
        /// </summary>
        private int selectedPart = -1;
        private int selectedChord = -1;

        /// <summary>
        /// Holds the slot content from the last Copy; it can be null, so pasting it empties the
        /// target slot.
        /// </summary>
        private Chord? copiedChord;

        /// <summary>
        /// Written on the UI thread and read by the background cursor loop started in
        /// `PlayChordClicked`; clearing it is how pause and stop end that loop.
        /// </summary>
        private volatile bool playingProgression = false;
        private volatile bool playingConfirm = false;
        /// <summary>
        /// The slot the cursor returns to when progression playback ends: the start slot after a
        /// plain stop, or the slot reached when Pause was pressed.
        /// </summary>
        private volatile int progressionReturningPart;
        private volatile int progressionReturningChord;
        /// <summary>
        /// Tick the preview cursor returns to when confirm playback ends; the pause handler
        /// overwrites it with the current cursor position.
        /// </summary>
        private volatile int confirmScoreReturningPos;

        /// <summary>
        /// A single-entry gate taken by every handler. Without it, a second click could run while
        /// an earlier handler is suspended at an await for audio or timing work. Setting
        /// `tabs.SelectedIndex` inside a handler raises `TabChanged` at once; that nested call
        /// waits here and runs only after the outer handler releases.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new(1, 1);

        /// <summary>
        /// Builds the list rows and three empty 16-slot parts. Handlers are attached only in
        /// `Loaded`, so the `SelectedIndex` assignments below do not reach them.
        /// </summary>
        public CompositionWindow()
        {
            InitializeComponent();

            // Index 0 is the three-part format and length index 1 means 16 bars, which matches the
            // 16 slots created below.
            comboFormat.SelectedIndex = 0;
            comboLength.SelectedIndex = 1;

            // Each `Row` wraps a saved progression and adds a readable chord summary for the list.
            List<Row> rows = [];
            foreach (ChordProgression p in MainWindow.Model.ProgressionSetting.Progressions)
            {
                rows.Add(new(p));
            }
            listView.DataContext = rows;

            List<Chord?> stubVerse = [];
            List<Chord?> stubPreChorus = [];
            List<Chord?> stubChorus = [];
            // 16 slots per part, to agree with `comboLength.SelectedIndex = 1`.
            for (int i = 0; i < 16; i++)
            {
                stubVerse.Add(null);
                stubPreChorus.Add(null);
                stubChorus.Add(null);
            }

            // Matches format 0, whose `ExplodeProgressions` branch reads indexes 0, 1 and 2.
            progressions =
            [
                (Resources.Get("VersePart"), stubVerse),
                (Resources.Get("PreChorusPart"), stubPreChorus),
                (Resources.Get("ChorusPart"), stubChorus)
            ];
            selectedPart = 0;
            selectedChord = 0;

            Loaded += (s, e) => // These events should be after initialization
            {
                // Draws the initial state first, so the panels and canvas exist before any handler
                // can touch them.
                UpdateView();

                // Tab
                tabs.SelectionChanged += TabChanged;

                // Format
                comboFormat.SelectionChanged += SongFormatChanged;
                buttonFormatNext.Click += FormatNextClicked;

                // Length
                comboLength.SelectionChanged += LengthChanged;
                buttonLengthPrevious.Click += LengthPreviousClicked;
                buttonLengthNext.Click += LengthNextClicked;

                // Progression
                listView.SelectionChanged += ProgressionSelectionChanged;
                buttonInsert.Click += ProgressionInsertClicked;

                // Chord edit
                buttonInsertChord.Click += InsertChordClicked;
                buttonRemoveChord.Click += RemoveChordClicked;
                buttonLeftChord.Click += LeftChordClicked;
                buttonRightChord.Click += RightChordClicked;
                buttonCopy.Click += CopyChordClicked;
                buttonPaste.Click += PasteChordClicked;

                // Play button
                buttonRewindChord.Click += RewindChordClicked;
                buttonPreviousChord.Click += PreviousChordClicked;
                buttonPlayChord.Click += PlayChordClicked;
                buttonNextChord.Click += NextChordClicked;
                buttonPauseChord.Click += PauseChordClicked;
                buttonStopChord.Click += StopChordClicked;

                // Progression
                buttonProgressionPrevious.Click += ProgressionPreviousClicked;
                buttonProgressionNext.Click += ProgressionNextClicked;

                // Confirm play
                buttonRewind.Click += ConfirmButtonRewindClick;
                buttonPrevious.Click += ConfirmButtonPreviousBarClick;
                buttonPlay.Click += ConfirmButtonPlayClick;
                buttonNext.Click += ConfirmButtonNextBarClick;
                buttonPause.Click += ConfirmButtonPauseClick;
                buttonStop.Click += ConfirmButtonStopClick;

                // Confirm
                buttonConfirmationPrevious.Click += ConfirmButtonPreviousClick;
                buttonComplete.Click += ConfirmButtonNextClick;

                // Cursor moving
                canvasConfirmScore.MouseLeftButtonDown += ConfirmCanvasClick;

                // Sync scrolling
                scrollConfirmScore.ScrollChanged += (b, c) =>
                {
                    // Keeps the bar-number header scrolled level with the score canvas.
                    scrollConfirmBar.ScrollToHorizontalOffset(c.HorizontalOffset);
                };
            };
        }

        // General events
        private async void TabChanged(object sender, RoutedEventArgs e)
        {
            // While either kind of playback runs, the selected tab is pushed back to the playing
            // tab, and the confirm tab wins if both flags are set. `SelectionChanged` bubbles up
            // from the ComboBoxes and the ListView inside the tabs as well; in that case this only
            // re-asserts the current tab. Re-setting the index fires this handler again, but the
            // nested call waits on the semaphore and then sets the same value.
            await semaphore.WaitAsync();
            try
            {
                // Don't allowed to move tabs if do composing
                if (playingProgression)
                {
                    // Setting the index here re-enters this handler after the release below, and
                    // that call settles on the same tab.
                    tabs.SelectedIndex = 2; // Redirect to progression tab
                }
                if (playingConfirm)
                {
                    tabs.SelectedIndex = 3; // Redirect to confirm score tab;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Format events
        private async void SongFormatChanged(object sender, RoutedEventArgs e)
        {
            // Any format change discards every entered chord and rebuilds the parts at the current
            // length.
            await semaphore.WaitAsync();
            try
            {
                // Controled by comboLength
                int lengthCount = 8;
                // Maps length index 0/1/2/3 to 8/16/32/64 bars; any other index, including -1 with
                // nothing selected, throws.
                switch (comboLength.SelectedIndex)
                {
                    case 0: lengthCount = 8; break;
                    case 1: lengthCount = 16; break;
                    case 2: lengthCount = 32; break;
                    case 3: lengthCount = 64; break;
                    default: throw new InvalidOperationException();
                }

                // Controled by comboFormat
                switch (comboFormat.SelectedIndex)
                {
                    // The part layout per format is: 0 has three named parts, 1 has part A only, 2
                    // and 3 have parts A and B, and 4 has A, B and C. Formats 2 and 3 build
                    // identical parts and differ only in how `ExplodeProgressions` repeats them.
                    case 0:
                        List<Chord?> verseStub = [];
                        List<Chord?> preChorusStub = [];
                        List<Chord?> chorusStub = [];
                        for (int i = 0; i < lengthCount; i++)
                        {
                            verseStub.Add(null);
                            preChorusStub.Add(null);
                            chorusStub.Add(null);
                        }

                        progressions =
                        [
                            (Resources.Get("VersePart"), verseStub),
                            (Resources.Get("PreChorusPart"), preChorusStub),
                            (Resources.Get("ChorusPart"), chorusStub)
                        ];
                        break;
                    case 1:
                        List<Chord?> partAStub1 = [];
                        for (int i = 0; i < lengthCount; i++)
                        {
                            partAStub1.Add(null);
                        }

                        progressions =
                        [
                            (Resources.Get("APart"), partAStub1)
                        ];
                        break;
                    case 2:
                        List<Chord?> partAStub2 = [];
                        List<Chord?> partBStub2 = [];
                        for (int i = 0; i < lengthCount; i++)
                        {
                            partAStub2.Add(null);
                            partBStub2.Add(null);
                        }

                        progressions =
                        [
                            (Resources.Get("APart"), partAStub2),
                            (Resources.Get("BPart"), partBStub2)
                        ];
                        break;
                    case 3:
                        List<Chord?> partAStub3 = [];
                        List<Chord?> partBStub3 = [];
                        for (int i = 0; i < lengthCount; i++)
                        {
                            partAStub3.Add(null);
                            partBStub3.Add(null);
                        }

                        progressions =
                        [
                            (Resources.Get("APart"), partAStub3),
                            (Resources.Get("BPart"), partBStub3)
                        ];
                        break;
                    case 4:
                        List<Chord?> partAStub4 = [];
                        List<Chord?> partBStub4 = [];
                        List<Chord?> partCStub4 = [];
                        for (int i = 0; i < lengthCount; i++)
                        {
                            partAStub4.Add(null);
                            partBStub4.Add(null);
                            partCStub4.Add(null);
                        }

                        progressions =
                        [
                            (Resources.Get("APart"), partAStub4),
                            (Resources.Get("BPart"), partBStub4),
                            (Resources.Get("CPart"), partCStub4)
                        ];
                        break;
                    default: throw new InvalidOperationException();
                }
                // The old cursor could point past the new part count (for example part 2 after
                // switching to the one-part format), so it is reset.
                selectedPart = 0;
                selectedChord = 0;

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        private async void FormatNextClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                // The tab change is queued behind the semaphore, so `TabChanged` runs after this
                // handler releases it.
                tabs.SelectedIndex = tabs.SelectedIndex + 1;
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Length events
        private async void LengthChanged(object sender, RoutedEventArgs e)
        {
            // Resizes every part in place and keeps the chords already entered. Growing pads with
            // empty bars and shrinking drops bars from the end, so going from 16 to 8 removes
            // slots 8 to 15.
            await semaphore.WaitAsync();
            try
            {
                int lengthCount = 8;

                switch (comboLength.SelectedIndex)
                {
                    case 0: lengthCount = 8; break;
                    case 1: lengthCount = 16; break;
                    case 2: lengthCount = 32; break;
                    case 3: lengthCount = 64; break;
                    default: throw new InvalidOperationException();
                }

                foreach ((_, List<Chord?> chords) in progressions)
                {
                    while (chords.Count < lengthCount)
                    {
                        chords.Add(null);
                    }
                    while (chords.Count > lengthCount)
                    {
                        chords.RemoveAt(chords.Count - 1);
                    }
                }
                // Keeps the cursor inside the shorter parts; slot 12 becomes slot 7 when the
                // length drops to 8.
                selectedChord = Math.Min(selectedChord, lengthCount - 1);

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        private async void LengthPreviousClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                // Moves back to the previous tab; this handler has no playback check.
                tabs.SelectedIndex = tabs.SelectedIndex - 1;
            }
            finally
            {
                semaphore.Release();
            }
        }
        private async void LengthNextClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                // Moves forward to the next tab; this handler has no playback check.
                tabs.SelectedIndex = tabs.SelectedIndex + 1;
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Progression events
        private async void ProgressionSelectionChanged(object sender, RoutedEventArgs e)
        {
            // Auditions the progression just selected in the list, unless the composition is being
            // played.
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }
                // A progression with no chords has nothing to play.
                if (listView.SelectedItem is not ChordProgression prog || prog.Chords.Count == 0)
                {
                    return;
                }

                // The preview score uses the editor's beat, and then its tempo at tick 0 is
                // replaced with a fixed 255. A progression with no chords is filtered out above,
                // because `CreateScore` calls `Max` over the chords and that throws on an empty
                // list.
                Score score = CreateScore(prog.Chords);
                score.Tempos[0] = 255;

                // Wave mode renders the score to left and right sample buffers before playing
                // them; the other mode plays the score as MIDI from tick 0. The semaphore is held
                // across these awaits, so other clicks queue until they complete.
                if (MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
                {
                    // PlayWaveform
                    (short[] left, short[] right) = await Sound.ScoreToWaveformAsync(
                        score, new CancellationTokenSource());
                    await Sound.PlayWaveformAsync(left, right);
                }
                else
                {
                    // PlayMidi
                    await Sound.PlayMidiAsync(score, 0);
                }
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Writes the selected list progression over the current part, starting at the cursor slot.
        /// </summary>
        private async void ProgressionInsertClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }
                if (listView.SelectedItem is not ChordProgression prog)
                {
                    return;
                }

                // Overwrite progression
                (_, List<Chord?> chords) = progressions[selectedPart];
                // Chords that run past the end of the part are dropped and never spill into the
                // next part. A 4-chord progression placed at slot 14 of 16 fills slots 14 and 15
                // only. The cursor does not move.
                for (int i = 0; i < prog.Chords.Count; i++)
                {
                    if (selectedChord + i < chords.Count)
                    {
                        chords[selectedChord + i] = prog.Chords[i];
                    }
                }

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Chord events
        private async void InsertChordClicked(object sender, RoutedEventArgs e)
        {
            // Opens an empty bar at the cursor and shifts later slots right.
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                List<Chord?> chords = progressions[selectedPart].Item2;
                // Removing the last slot afterwards keeps the length fixed, so the final chord is
                // lost: [C,G,Am,F] with the cursor at 1 becomes [C,-,G,Am].
                chords.Insert(selectedChord, null);
                chords.RemoveAt(chords.Count - 1);

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Deletes the cursor slot, shifts later slots left and appends an empty bar, so [C,G,Am,F]
        /// with the cursor at 1 becomes [C,Am,F,-].
        /// </summary>
        private async void RemoveChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                List<Chord?> chords = progressions[selectedPart].Item2;
                chords.RemoveAt(selectedChord);
                chords.Add(null);

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Swaps the cursor slot with its left neighbour, and the cursor follows the moved chord.
        /// At slot 0 nothing changes, but the view is still redrawn.
        /// </summary>
        private async void LeftChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                List<Chord?> chords = progressions[selectedPart].Item2;
                if (selectedChord > 0)
                {
                    Chord? temp = chords[selectedChord - 1];
                    chords[selectedChord - 1] = chords[selectedChord];
                    chords[selectedChord] = temp;
                    selectedChord--;
                }

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Swaps the cursor slot with its right neighbour, and the cursor follows the moved chord.
        /// At the last slot nothing changes.
        /// </summary>
        private async void RightChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                List<Chord?> chords = progressions[selectedPart].Item2;
                if (selectedChord + 1 < chords.Count)
                {
                    Chord? temp = chords[selectedChord + 1];
                    chords[selectedChord + 1] = chords[selectedChord];
                    chords[selectedChord] = temp;
                    selectedChord++;
                }

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Copying an empty slot stores null, so a later paste clears the target slot.
        /// </summary>
        private async void CopyChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                copiedChord = progressions[selectedPart].Item2[selectedChord];
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Overwrites the cursor slot, which keeps the part length unchanged.
        /// </summary>
        private async void PasteChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                progressions[selectedPart].Item2[selectedChord] = copiedChord;

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }

        // ChordPanel events
        private async void ChordPanelMouseLeftDown(object sender, RoutedEventArgs e)
        {
            // Attached to every slot panel by `CreateProgressionEditor`. A click moves the cursor
            // to that panel and plays its chord; an empty slot is only selected.
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                (int part, int index) = ((int, int))((ChordPanel)sender).Tag;
                // The panel's `Tag` carries the (part, slot) pair that was assigned when the panel
                // was built.
                selectedPart = part;
                selectedChord = index;

                Chord? chord = progressions[selectedPart].Item2[selectedChord];
                if (chord != null)
                {
                    // Distances are stacked intervals, each one added to the previous key rather
                    // than to the root: root 60 with distances [4, 3] gives keys 60, 64 and 67.
                    List<int> keys = [chord.Root];
                    foreach (int d in chord.Distances)
                    {
                        keys.Add(keys.Last() + d);
                    }
                    List<int> volumes = [];
                    List<string> instr = [];
                    List<int> pan = [];
                    // Every chord tone gets the same volume, the default instrument and pan 64,
                    // the pan value also used by the generated parts.
                    foreach (int k in keys)
                    {
                        volumes.Add(10);
                        instr.Add(MainWindow.GetDefaultInstrument());
                        pan.Add(64);
                    }
                    await Sound.PlayChordAsync(keys, volumes, instr, pan);
                }

                // Redraws so the clicked panel shows as selected.
                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Play progression events
        private async void RewindChordClicked(object sender, RoutedEventArgs e)
        {
            // Moves the cursor to the first slot of the first part; this is ignored during
            // playback.
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                selectedPart = 0;
                selectedChord = 0;

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Steps the cursor back one slot. From the first slot of a part it goes to the last slot
        /// of the previous part, using the first part's length, which every part shares. At part 0,
        /// slot 0 it stays put.
        /// </summary>
        private async void PreviousChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                if (selectedChord > 0)
                {
                    selectedChord--;
                }
                else if (selectedPart > 0)
                {
                    selectedPart -= 1;
                    selectedChord = progressions.First().Item2.Count - 1;
                }

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Plays every part once, end to end in list order, starting at the cursor. While the
        /// progression is playing, this button acts as Pause.
        /// </summary>
        private async void PlayChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    PauseChordClickedImpl();
                    return;
                }

                // Make play cursor position
                int startBar = progressions.First().Item2.Count * selectedPart + selectedChord;

                // Combine chords
                List<Chord?> combined = [];
                // Joins `progressions` directly instead of calling `ExplodeProgressions`, so the
                // format's repeats are not heard here. Bar numbers in this joined list line up
                // with part × part length + slot.
                foreach ((_, List<Chord?> chords) in progressions)
                {
                    combined.AddRange(chords);
                }

                // Play chords
                Score score = CreateScore(combined);
                // Uses the same fixed tempo of 255 as the list preview.
                score.Tempos[0] = 255;
                TimingTable timeTable = await TimingTable.FromAsync(score, new CancellationTokenSource());
                // The start bar counts the cursor's position across parts laid end to end: part 1,
                // slot 3 with 16-slot parts is bar 19. The timing table is indexed by tick, so the
                // bar is converted to its first tick before the lookup.
                double startSeconds = timeTable.Seconds[BucketModel.BarToTick(startBar, score)];
                double endSeconds = timeTable.EndTime;

                // A start at or past the end plays nothing and leaves the flags unset.
                if (startSeconds >= endSeconds)
                {
                    return;
                }

                // The flag and the return slot are set before the audio starts, so a Stop during
                // playback brings the cursor back to this start slot.
                playingProgression = true;
                progressionReturningPart = selectedPart;
                progressionReturningChord = selectedChord;

                if (MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
                {
                    // PlayWaveform
                    (short[] left, short[] right) = await Sound.ScoreToWaveformAsync(
                        score, new CancellationTokenSource());
                    // Converts the start time into a sample offset and copies both channels from
                    // that offset onward. At 2.0 s and a rate of 44100, playback skips the first
                    // 88200 samples.
                    int index = (int)(timeTable.Seconds[BucketModel.BarToTick(startBar, score)] * SoundDriver.Frequency);
                    short[] leftFromStart = new short[left.Length - index];
                    short[] rightFromStart = new short[right.Length - index];
                    Array.Copy(left, index, leftFromStart, 0, leftFromStart.Length);
                    Array.Copy(right, index, rightFromStart, 0, rightFromStart.Length);

                    await Sound.PlayWaveformAsync(leftFromStart, rightFromStart);
                }
                else
                {
                    // PlayMidi
                    await Sound.PlayMidiAsync(score, BucketModel.BarToTick(startBar, score));
                }

                // Update cursor
                DateTime startTime = DateTime.Now;
                // The cursor loop stops on wall-clock time as well as on the flag; the deadline is
                // the remaining duration measured from now.
                DateTime endTime = startTime.AddSeconds(endSeconds - startSeconds);
                // This loop runs off the UI thread and outside the semaphore, and every view
                // change is posted back through the `Dispatcher`. On each pass it adds the elapsed
                // time to the start time, finds the latest table time not past that point, and
                // takes that time's first index as the current tick.
                _ = Task.Run(async () =>
                {
                    int currentBar = 0;
                    while (playingProgression && DateTime.Now <= endTime) // Loop update cursor with sound
                    {
                        double elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
                        double at = timeTable.Seconds
                            .Last(seconds => seconds <= elapsedSeconds + timeTable.Seconds[BucketModel.BarToTick(startBar, score)]);
                        int nextCursor = timeTable.Seconds.IndexOf(at);

                        _ = Dispatcher.BeginInvoke(() =>
                        {
                            int cursorBar = BucketModel.TickToBar(nextCursor, score);
                            if (cursorBar != currentBar)
                            {
                                // Splits the bar into part and slot by the shared part length: bar
                                // 19 with 16-slot parts is part 1, slot 3. Both operands are
                                // integers, so the remainder is already whole and rounding leaves
                                // it unchanged.
                                selectedPart = (int)Math.Truncate(cursorBar / (double)progressions.First().Item2.Count);
                                selectedChord = (int)Math.Round(cursorBar %
                                    (double)progressions.First().Item2.Count, MidpointRounding.AwayFromZero);

                                // Only the slot panels are redrawn for each bar, not the whole
                                // view; the preview canvas is left alone during playback.
                                UpdateViewProgression();
                                currentBar = cursorBar;
                            }
                        });
                    }

                    // Runs once the flag was cleared or the time ran out. The sound is stopped,
                    // the flag is cleared, and the cursor is put back at the return slot with a
                    // full redraw.
                    await Sound.StopAsync(); // Stop unfinished chord sound

                    playingProgression = false;
                    _ = Dispatcher.BeginInvoke(() => // Return cursor after playback ended
                    {
                        selectedPart = progressionReturningPart;
                        selectedChord = progressionReturningChord;
                        UpdateView();
                    });
                });
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Steps the cursor forward one slot and wraps to slot 0 of the next part. At the last slot
        /// of the last part it stays put.
        /// </summary>
        private async void NextChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return; // ignore event
                }

                if (selectedChord + 1 < progressions.First().Item2.Count)
                {
                    selectedChord++;
                }
                else if (selectedPart + 1 < progressions.Count)
                {
                    selectedPart++;
                    selectedChord = 0;
                }

                UpdateView();
            }
            finally
            {
                semaphore.Release();
            }
        }
        private async void PauseChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                PauseChordClickedImpl();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Makes the current slot the return point and then ends the loop. The cursor therefore
        /// stays where playback reached, and the next Play resumes from there.
        /// </summary>
        private void PauseChordClickedImpl()
        {
            progressionReturningPart = selectedPart;
            progressionReturningChord = selectedChord;
            playingProgression = false;
        }
        /// <summary>
        /// Only clears the flag; the return slot stays at the position where playback started.
        /// </summary>
        private async void StopChordClicked(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                playingProgression = false;
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Progression events
        private async void ProgressionPreviousClicked(object sender, RoutedEventArgs e)
        {
            // Blocked while the progression plays, matching the redirect in `TabChanged`.
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return;
                }

                tabs.SelectedIndex = tabs.SelectedIndex - 1;
            }
            finally
            {
                semaphore.Release();
            }
        }
        private async void ProgressionNextClicked(object sender, RoutedEventArgs e)
        {
            // Blocked while the progression plays, matching the redirect in `TabChanged`.
            await semaphore.WaitAsync();
            try
            {
                if (playingProgression)
                {
                    return;
                }

                tabs.SelectedIndex = tabs.SelectedIndex + 1;
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Confirm play events
        private async void ConfirmButtonRewindClick(object sender, RoutedEventArgs e)
        {
            // Puts the preview cursor line at x = 0, which is tick 0.
            await semaphore.WaitAsync();
            try
            {
                if (playingConfirm)
                {
                    return;
                }

                lineCursor.X1 = lineCursor.X2 = 0;
            }
            finally
            {
                semaphore.Release();
            }
        }
        private async void ConfirmButtonPreviousBarClick(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingConfirm)
                {
                    return;
                }

                // Check new bar position
                int tick = (int)(lineCursor.X1 / CanvasPixelsToTickScale);
                // The cursor pixel is truncated to a tick, and the beat change before it is found;
                // `CreateScore` only adds a beat at tick 0, so that change is 0 here. Walking
                // whole bars lands mid-bar positions on the start of their own bar and bar starts
                // on the previous bar. With 1920-tick bars, tick 4000 goes to 3840 and tick 3840
                // goes to 1920.
                Score score = CreateScore(ExplodeProgressions());
                int currentBar = score.Beats.Keys.LastOrDefault(t => t < tick);
                int barSize = score.Beats[currentBar].ToBarSizeInTick();
                int newBar = currentBar; // At least 0
                while (newBar + barSize < tick)
                {
                    newBar += barSize;
                }
                // Limits the cursor to the last tick of the generated score.
                int totalTick = BucketModel.CountTotalTicks(score.Parts.First());
                if (newBar >= totalTick)
                {
                    newBar = totalTick - 1;
                }

                // Update position
                lineCursor.X1 = lineCursor.X2 = newBar * CanvasPixelsToTickScale;
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Plays the arranged song with the format's repeats, starting at the cursor tick and at
        /// the editor's tempo, with no 255 override. While confirm playback runs, this button acts
        /// as Pause.
        /// </summary>
        private async void ConfirmButtonPlayClick(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingConfirm)
                {
                    ConfirmPauseClickedImpl();
                    return;
                }

                // The cursor pixel is rounded to the nearest tick here, whereas pause and Previous
                // truncate.
                int startPos = (int)Math.Round(lineCursor.X1 / CanvasPixelsToTickScale, MidpointRounding.AwayFromZero);
                // Play chords
                Score score = CreateScore(ExplodeProgressions());
                // The timing table is looked up by tick, so `startPos` indexes it directly.
                TimingTable timeTable = await TimingTable.FromAsync(score, new CancellationTokenSource());
                double startSeconds = timeTable.Seconds[startPos];
                double endSeconds = timeTable.EndTime;

                if (startSeconds >= endSeconds)
                {
                    return;
                }

                // Set before the audio starts, so a Stop returns the cursor to this start tick.
                playingConfirm = true;
                confirmScoreReturningPos = startPos;

                if (MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
                {
                    // PlayWaveform
                    (short[] left, short[] right) = await Sound.ScoreToWaveformAsync(
                        score, new CancellationTokenSource());
                    // Skips the already-played part of both rendered channels, as in
                    // `PlayChordClicked`.
                    int index = (int)(timeTable.Seconds[startPos] * SoundDriver.Frequency);
                    short[] leftFromStart = new short[left.Length - index];
                    short[] rightFromStart = new short[right.Length - index];
                    Array.Copy(left, index, leftFromStart, 0, leftFromStart.Length);
                    Array.Copy(right, index, rightFromStart, 0, rightFromStart.Length);

                    await Sound.PlayWaveformAsync(leftFromStart, rightFromStart);
                }
                else
                {
                    // PlayMidi
                    await Sound.PlayMidiAsync(score, startPos);
                }

                // Update cursor
                DateTime startTime = DateTime.Now;
                // As in `PlayChordClicked`, the loop ends on the flag or on the remaining
                // duration.
                DateTime endTime = startTime.AddSeconds(endSeconds - startSeconds);
                // Moves the cursor line every pass rather than once per bar, and keeps it in view
                // through the `Dispatcher`.
                _ = Task.Run(async () =>
                {
                    while (playingConfirm && DateTime.Now <= endTime) // Loop update cursor with sound
                    {
                        double elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
                        double seconds = timeTable.Seconds
                            .Last(seconds => seconds <= elapsedSeconds + timeTable.Seconds[startPos]);
                        int nextCursor = timeTable.Seconds.IndexOf(seconds);

                        _ = Dispatcher.BeginInvoke(() =>
                        {
                            lineCursor.X1 = lineCursor.X2 = nextCursor * CanvasPixelsToTickScale;
                            ScrollToCursor();
                        });
                    }

                    await Sound.StopAsync(); // Stop unfinished chord sound

                    playingConfirm = false;
                    _ = Dispatcher.BeginInvoke(() => // Return cursor after playback ended
                    {
                        lineCursor.X1 = lineCursor.X2 = confirmScoreReturningPos * CanvasPixelsToTickScale;
                    });
                });
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Leaves the view alone while the cursor lies strictly inside it. Otherwise it scrolls so
        /// the cursor sits 10% of the viewport width from the left edge, which is 100 px in a 1000
        /// px viewport.
        /// </summary>
        private void ScrollToCursor()
        {
            double scrollTo = lineCursor.X1;
            if (scrollConfirmScore.HorizontalOffset < scrollTo &&
                scrollTo < scrollConfirmScore.HorizontalOffset + scrollConfirmScore.ViewportWidth)
            {
                return;
            }
            scrollConfirmScore.ScrollToHorizontalOffset(scrollTo - scrollConfirmScore.ViewportWidth * 0.10);
        }
        private async void ConfirmButtonNextBarClick(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingConfirm)
                {
                    return;
                }

                // Check new bar position
                int tick = (int)Math.Round(lineCursor.X1 / CanvasPixelsToTickScale, MidpointRounding.AwayFromZero);
                Score score = CreateScore(ExplodeProgressions());
                int currentBar = score.Beats.Keys.LastOrDefault(t => t <= tick);
                int barSize = score.Beats[currentBar].ToBarSizeInTick();
                int newBar = currentBar; // At least 0
                while (newBar <= tick)
                {
                    newBar += barSize;
                }
                int totalTick = BucketModel.CountTotalTicks(score.Parts.First());
                if (newBar >= totalTick)
                {
                    newBar = totalTick - 1;
                }

                // Update position
                lineCursor.X1 = lineCursor.X2 = newBar * CanvasPixelsToTickScale;
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Pauses confirm playback so the cursor stays where it reached.
        /// </summary>
        private async void ConfirmButtonPauseClick(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                ConfirmPauseClickedImpl();
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// The current cursor pixel, truncated to a tick, becomes the return position, so the
        /// cursor stays where playback reached.
        /// </summary>
        private void ConfirmPauseClickedImpl()
        {
            confirmScoreReturningPos = (int)(lineCursor.X1 / CanvasPixelsToTickScale);
            playingConfirm = false;
        }
        /// <summary>
        /// Only clears the flag; the cursor returns to the tick where playback started.
        /// </summary>
        private async void ConfirmButtonStopClick(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                playingConfirm = false;
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Confirm events
        private async void ConfirmButtonPreviousClick(object sender, RoutedEventArgs e)
        {
            // Blocked while the preview plays, matching the redirect in `TabChanged`.
            await semaphore.WaitAsync();
            try
            {
                if (playingConfirm)
                {
                    return;
                }

                tabs.SelectedIndex = tabs.SelectedIndex - 1;
            }
            finally
            {
                semaphore.Release();
            }
        }
        /// <summary>
        /// Builds the arranged score and appends its parts to the editor's score. Only parts are
        /// transferred; the generated beat and tempo entries are not.
        /// </summary>
        private async void ConfirmButtonNextClick(object sender, RoutedEventArgs e)
        {
            await semaphore.WaitAsync();
            try
            {
                if (playingConfirm)
                {
                    return;
                }

                Score exploded = CreateScore(ExplodeProgressions());
                foreach (Part p in exploded.Parts)
                {
                    MainWindow.Model.Editor.Score.Parts.Add(p);
                }
                // These run after all new parts are added, so they work on the existing and new
                // parts together.
                BucketModel.CeilingPartsLengthToLongest(MainWindow.Model.Editor.Score);
                BucketModel.CeilingPartsLengthToBarSize(MainWindow.Model.Editor.Score);

                // Closing is the last step, and the `finally` block still releases the semaphore.
                Close();
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Cursor moving
        private async void ConfirmCanvasClick(object sender, MouseButtonEventArgs e)
        {
            // Moves the preview cursor line to the clicked x in pixels; the other handlers convert
            // that pixel value to ticks when they need it.
            await semaphore.WaitAsync();
            try
            {
                if (playingConfirm)
                {
                    return;
                }

                double x = lineCursor.X2 = e.GetPosition(canvasConfirmScore).X;
                lineCursor.X1 = x;
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Computing view
        private class Row : ChordProgression
        {
            /// <summary>
            /// List row for a saved progression: it copies the name and chords and adds a chord
            /// summary such as "C - G - Am" built below.
            /// </summary>
            public string Description { get; set; }
            public Row(ChordProgression init)
            {
                Name = init.Name;
                Chords = init.Chords;

                Description = string.Empty;
                foreach (Chord c in Chords)
                {
                    Description += c.Name + " - ";
                }
                // This removes the trailing separator, so chords C, G and Am read "C - G - Am"; a
                // progression with no chords reads "".
                if (Description.Length > 0)
                {
                    Description = Description.Remove(Description.Length - " - ".Length);
                }
            }
        }
        /// <summary>
        /// A fixed 80×40 tile for one slot, showing the chord name or "-" for an empty bar.
        /// </summary>
        private class ChordPanel : TextBlock
        {
            /// <summary>
            /// Selection is stored only as the background brush, so the getter is true exactly when
            /// the background is `SlateBlue`.
            /// </summary>
            public bool Selected
            {
                get
                {
                    return Background == Brushes.SlateBlue;
                }
                set
                {
                    Background = value ? Brushes.SlateBlue : Brushes.DimGray;
                }
            }

            public ChordPanel(Chord? init)
            {
                Width = 80;
                Height = 40;
                Text = init != null ? init.Name : "-";
                TextAlignment = TextAlignment.Center;
                Foreground = Brushes.WhiteSmoke;
                Background = Brushes.DimGray;
            }
        }

        /// <summary>
        /// Rebuilds everything derived from the parts and the format combo: the format description,
        /// the slot panels, the bar header and the preview canvas.
        /// </summary>
        private void UpdateView()
        {
            // Format detail
            switch (comboFormat.SelectedIndex)
            {
                // Description text for each format index, matching the cases in
                // `SongFormatChanged` and `ExplodeProgressions`; any other index throws.
                case 0: textFormatDetail.Text = Resources.Get("PopularInfo"); break;
                case 1: textFormatDetail.Text = Resources.Get("OnePartInfo"); break;
                case 2: textFormatDetail.Text = Resources.Get("TwoPartInfo"); break;
                case 3: textFormatDetail.Text = Resources.Get("ThreePartInfo"); break;
                case 4: textFormatDetail.Text = Resources.Get("RondoInfo"); break;
                default: throw new InvalidOperationException();
            }

            // Progression tab
            UpdateViewProgression();

            // Confirm tab
            List<Chord?> combined = ExplodeProgressions();

            // The header gets one column per arranged bar, so it follows the format's repeats just
            // as the canvas does.
            UpdateViewBars(combined);

            Score score = CreateScore(combined);
            UpdateViewConfirmScore(score);

            // The canvas height is set inside `UpdateViewConfirmScore`, so the cursor line is
            // sized after that call.
            lineCursor.Y2 = canvasConfirmScore.Height;
        }
        /// <summary>
        /// Clears and recreates every panel, attaching a fresh click handler to each one; the
        /// selection highlight comes from the current cursor.
        /// </summary>
        private void UpdateViewProgression()
        {
            panelProgressions.Children.Clear();
            for (int i = 0; i < progressions.Count; i++)
            {
                (string name, List<Chord?> chords) = progressions[i];
                panelProgressions.Children.Add(CreateProgressionEditor(name, chords, i));
            }
        }
        /// <summary>
        /// Stacks the part name above a canvas of slot tiles. The name is highlighted for the
        /// selected part, and the tile at the cursor is highlighted within it.
        /// </summary>
        private FrameworkElement CreateProgressionEditor(string name, List<Chord?> progression, int part)
        {
            TextBlock t = new()
            {
                Text = name,
                Foreground = part == selectedPart ? Brushes.SlateBlue : Brushes.WhiteSmoke,
                Margin = new(0, 0, 0, 5)
            };

            Canvas c = new();
            double partPointerX = 0;
            double partHeight = 0;
            for (int i = 0; i < progression.Count; i++)
            {
                ChordPanel p = new(progression[i])
                {
                    Selected = part == selectedPart && i == selectedChord,
                    Tag = (part, i)
                };
                Canvas.SetLeft(p, partPointerX);
                c.Children.Add(p);
                p.PreviewMouseLeftButtonDown += ChordPanelMouseLeftDown;

                // Tiles sit 85 px apart (80 px wide plus a 5 px gap), so 16 slots make a canvas
                // 1360 px wide. A part with no slots gets a 0 × 0 canvas.
                partPointerX += p.Width + 5;
                partHeight = p.Height;
            }
            c.Width = partPointerX;
            c.Height = partHeight;

            StackPanel s = new()
            {
                Orientation = Orientation.Vertical,
                Margin = new(0, 0, 0, 5),
            };
            s.Children.Add(t);
            s.Children.Add(c);
            return s;
        }

        /// <summary>
        /// Arranges the parts into the bar sequence of the chosen format. The index reads assume
        /// `progressions` holds the part count that `SongFormatChanged` builds for the current
        /// format index.
        /// </summary>
        private List<Chord?> ExplodeProgressions()
        {
            switch (comboFormat.SelectedIndex)
            {
                // Verse, pre-chorus and chorus once each.
                case 0: // Popular
                    {
                        List<Chord?> result = [];
                        result.AddRange(progressions[0].Item2);
                        result.AddRange(progressions[1].Item2);
                        result.AddRange(progressions[2].Item2);
                        return result;
                    }
                // The single part is played twice.
                case 1: // 1-part
                    {
                        List<Chord?> result = [];
                        result.AddRange(progressions[0].Item2);
                        result.AddRange(progressions[0].Item2);
                        return result;
                    }
                case 2: // 2-part
                    {
                        List<Chord?> result = [];
                        result.AddRange(progressions[0].Item2);
                        result.AddRange(progressions[1].Item2);
                        return result;
                    }
                // A B A, which is the only place where format 3 differs from format 2.
                case 3: // 3-part
                    {
                        List<Chord?> result = [];
                        result.AddRange(progressions[0].Item2);
                        result.AddRange(progressions[1].Item2);
                        result.AddRange(progressions[0].Item2);
                        return result;
                    }
                // A B A C A; with 16-bar parts this gives 80 bars.
                case 4: // Rondo
                    {
                        List<Chord?> result = [];
                        result.AddRange(progressions[0].Item2);
                        result.AddRange(progressions[1].Item2);
                        result.AddRange(progressions[0].Item2);
                        result.AddRange(progressions[2].Item2);
                        result.AddRange(progressions[0].Item2);
                        return result;
                    }
                default: throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Makes a score with one bar per slot, using the beat and tempo in effect at the editor
        /// cursor. `Last` throws if no beat or tempo key lies at or before that cursor. `Max`
        /// throws on an empty chord list.
        /// </summary>
        private Score CreateScore(List<Chord?> chords)
        {
            // The beat found here also sets every note's length, so each slot fills exactly one
            // bar.
            Beat beat = MainWindow.Model.Editor.Score.Beats
                .Last(b => b.Key <= MainWindow.Model.Editor.Cursor).Value;
            int tempo = MainWindow.Model.Editor.Score.Tempos
                .Last(t => t.Key <= MainWindow.Model.Editor.Cursor).Value;

            Score score = new()
            {
                Beats = { { 0, beat } },
                Tempos = { { 0, tempo } }
            };

            // Count playing part (root + dists)
            int parts = chords.Max(c => c != null ? c.Distances.Count : 0) + 1;
            // There is one part per voice: part 0 carries the root and part j+1 the j-th stacked
            // interval. A triad with 2 distances next to a seventh with 3 gives 4 parts, and the
            // triad's bars rest in the fourth part.
            int notes = chords.Count;

            string instr = MainWindow.GetDefaultInstrument();

            // Add parts to score
            for (int p = 0; p < parts; p++)
            {
                // Every generated part uses the default instrument and the chord part type.
                Part part = new()
                {
                    Color = PartColor.Generate(),
                    Invisible = false,
                    Instrument = instr,
                    Mute = false,
                    Name = Resources.Get("NewPart"),
                    Panpot = 64,
                    Type = PartType.Chord
                };
                part.SetID();

                // Add notes to parts
                for (int n = 0; n < notes; n++)
                {
                    // Every slot starts as a one-bar rest with key -1, so empty slots and missing
                    // voices stay silent.
                    part.Notes.Add(new()
                    {
                        Editing = false,
                        IsRest = true,
                        Key = -1,
                        Length = beat.ToBarSizeInTick(),
                        Selected = false,
                        Volume = MainWindow.Model.Editor.DefaultVolume
                    });
                }

                score.Parts.Add(part);
            }

            // Deploy chords into parts
            for (int i = 0; i < notes; i++)
            {
                // Keys are built the same way as in the chord audition: each distance is added to
                // the previous key, so C = 60 with [4, 3] fills parts 0, 1 and 2 with 60, 64 and
                // 67.
                if (chords[i] != null)
                {
                    score.Parts[0].Notes[i].Key = chords[i]!.Root;
                    score.Parts[0].Notes[i].IsRest = false;

                    int basis = chords[i]!.Root;
                    for (int j = 0; j < chords[i]!.Distances.Count; j++)
                    {
                        int key = basis + chords[i]!.Distances[j];
                        score.Parts[j + 1].Notes[i].Key = key;
                        score.Parts[j + 1].Notes[i].IsRest = false;
                        basis = key;
                    }
                }
            }

            return score;
        }

        /// <summary>
        /// Builds the bar-number header above the preview, with one column per arranged bar
        /// numbered from 0.
        /// </summary>
        private void UpdateViewBars(List<Chord?> chords)
        {
            gridConfirmBar.Children.Clear();
            gridConfirmBar.ColumnDefinitions.Clear();

            KeyValuePair<int, Beat> beat = MainWindow.Model.Editor.Score.Beats
                .Last(b => b.Key <= MainWindow.Model.Editor.Cursor);
            // Uses the same beat lookup as `CreateScore`, so each column is exactly as wide as one
            // generated note on the canvas.
            float barSizeInPixels = beat.Value.ToBarSizeInTick() * CanvasPixelsToTickScale;

            int count = chords.Count;
            for (int i = 0; i < count; i++)
            {
                gridConfirmBar.ColumnDefinitions.Add(new() { Width = new(barSizeInPixels) });
                TextBlock t = new()
                {
                    Text = i.ToString(),
                    Foreground = Brushes.WhiteSmoke
                };
                Grid.SetColumn(t, i);
                gridConfirmBar.Children.Add(t);
            }
            // The trailing column takes its width from the main window's `rectKeyPadding` height.
            gridConfirmBar.ColumnDefinitions.Add(new() { Width = new(MainWindow.Instance.rectKeyPadding.Height) });
        }

        /// <summary>
        /// Sizes the preview to the score's length in pixels and draws it through a separate editor
        /// model.
        /// </summary>
        private void UpdateViewConfirmScore(Score score)
        {
            // The total comes from the first part's note lengths; all generated parts have the
            // same number of one-bar notes.
            int total = score.Parts.First().Notes.Sum(n => n.Length);
            canvasConfirmScore.Width = CanvasPixelsToTickScale * total;
            canvasConfirmScore.Height = 864;

            // A fresh model with default values holds only the generated score, so the main
            // editor's model is never touched by the preview.
            EditorModel model = new();
            model.SetInitialValue();
            model.Score = score;
            EditorDrawable drawable = new()
            {
                Source = model,
            };

            viewConfirmScore.Drawable = drawable;
            viewConfirmScore.Width = canvasConfirmScore.Width;
            viewConfirmScore.Height = canvasConfirmScore.Height;

            // Requests a redraw, because replacing the `Drawable` alone is not relied on here to
            // repaint the view.
            viewConfirmScore.InvalidateVisual();
        }
    }
}
