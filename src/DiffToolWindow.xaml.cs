/*
 * Compares the score open in the editor with an older score file the user picks, and shows the
 * result as a piano-roll image plus a list of differences. The constructor loads the old file,
 * then the Loaded handler does the work. It builds a key-by-tick NodeMatrix for each score on a
 * worker thread, derives added, removed and volume-changed cells from them, draws them over the
 * current notes, and collects beat, tempo and comment changes. The list and the score image are
 * linked through Hit regions and the shared SCROLLVIEWER_SCALE, so a click or a selection in one
 * moves the other. Closing the window cancels the shared token, and every long step checks that
 * token and stops early.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Solrivik
{
    /// <summary>
    /// DiffToolWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DiffToolWindow : Window
    {
        /// <summary>
        /// Set to true when the file dialog is dismissed, the file fails to load, or the comparison
        /// is cancelled; in each case the window closes itself.
        /// </summary>
        public bool IsCanceled = false;

        /// <summary>
        /// Horizontal pixels per tick, shared by the bitmap, the hit regions, the cursor, the
        /// scroll offsets and the comment and tempo markers; for example, tick 4000 maps to x =
        /// 680.
        /// </summary>
        private const float SCROLLVIEWER_SCALE = 0.17F;

        /// <summary>
        /// Pixel height of one key row in the piano roll; row y positions come from KeyToY.
        /// </summary>
        private const float RECT_HEIGHT = 8F;

        /// <summary>
        /// One sounding note as stored in the matrix cells: its volume, its part index and the tick
        /// where the note starts, not the cell's own tick.
        /// </summary>
        private class Node
        {
            public int Volume;

            public int Part;

            public int Tick;

            /// <summary>
            /// Equality uses only Volume, so when the matrices are subtracted with the default
            /// comparer, an old and a current note on the same key and tick cancel out whenever
            /// their volumes match, whatever their parts.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (this == obj)
                {
                    return true;
                }
                if (obj is not Node op)
                {
                    return false;
                }
                return Volume == op.Volume;
            }

            /// <summary>
            /// Hashes only Volume, which keeps it consistent with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return Volume.GetHashCode();
            }
        }

        private class NodeCollection : System.Collections.ObjectModel.Collection<Node> { }

        /// <summary>
        /// Grid of cells indexed by [key, tick]. Each cell lists the nodes of the notes sounding on
        /// that key at that tick.
        /// </summary>
        private class NodeMatrix
        {
            public NodeCollection[,] Elements;

            /// <summary>
            /// Returns null if cancellation is seen. The width is the longest part's total tick
            /// count, so every part's notes fit; shorter parts leave their trailing cells empty.
            /// </summary>
            public static NodeMatrix? From(Score score, CancellationTokenSource token)
            {
                int rows = Pitch.NumKeys;
                int cols = score.Parts.Max(p => BucketModel.CountTotalTicks(p));

                NodeMatrix instance = new NodeMatrix()
                {
                    Elements = new NodeCollection[rows, cols]
                };

                // Rows are independent, so they are filled in parallel; returning inside the
                // lambda only skips that row, and the check after the loop turns a cancel into a
                // null result.
                Parallel.For(0, rows, row =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    for (int col = 0; col < cols; col++)
                    {
                        instance.Elements[row, col] = new NodeCollection();
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                for (int partIndex = 0; partIndex < score.Parts.Count; partIndex++)
                {
                    // Running start tick of the current note; rests still advance it, so later
                    // notes land at their true position.
                    int tick = 0;

                    foreach (Note note in score.Parts[partIndex].Notes)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return null;
                        }

                        if (!note.IsRest)
                        {
                            Node node = new()
                            {
                                Volume = note.Volume,
                                Part = partIndex,
                                Tick = tick,
                            };

                            // The same Node object goes into every cell the note covers. A note of
                            // length 3 starting at tick 10 fills columns 10, 11 and 12 of its key
                            // row, and each of those cells reports Tick 10.
                            for (int i = 0; i < note.Length; i++)
                            {
                                instance.Elements[note.Key, tick + i].Add(node);
                            }
                        }

                        tick += note.Length;
                    }
                }

                return instance;
            }

            /// <summary>
            /// Cell-by-cell set difference: the result keeps the nodes of this matrix that have no
            /// match in the same cell of the right matrix. A null comparer means Node.Equals, which
            /// matches by volume. Returns null on cancellation.
            /// </summary>
            public NodeMatrix? Except(NodeMatrix right, CancellationTokenSource token, IEqualityComparer<Node>? comparer = null)
            {
                int rows = Pitch.NumKeys;
                // Both inputs are laid over a grid as wide as the wider one, so scores of
                // different length line up. Cells past a matrix's own width stay empty; for
                // example, notes in a current score that runs past the end of the old one have
                // nothing to cancel against.
                int cols = Math.Max(this.Elements.GetLength(1), right.Elements.GetLength(1));

                NodeCollection[,] left = new NodeCollection[rows, cols];
                NodeCollection[,] other = new NodeCollection[rows, cols];

                // Every cell first gets an empty list, so columns beyond either source's width are
                // empty rather than null when Except reads them.
                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < cols; col++)
                    {
                        left[row, col] = [];
                        other[row, col] = [];
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                // Copies this matrix's cells into the widened grid; each row writes only its own
                // cells, so the parallel rows do not collide.
                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < this.Elements.GetLength(1); col++)
                    {
                        NodeCollection list = [];
                        foreach (Node node in this.Elements[row, col])
                        {
                            list.Add(node);
                        }
                        left[row, col] = list;
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                // Same copy for the right-hand matrix.
                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < right.Elements.GetLength(1); col++)
                    {
                        NodeCollection list = [];
                        foreach (Node node in right.Elements[row, col])
                        {
                            list.Add(node);
                        }
                        other[row, col] = list;
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                // Each result cell is built from fresh lists, so the result shares no cell lists
                // with either input.
                NodeCollection[,] result = new NodeCollection[rows, cols];

                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < cols; col++)
                    {
                        // Checked per cell; returning leaves the rest of that row unset, and the
                        // check after the loop returns null before any caller can read those
                        // cells.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        // Enumerable.Except also drops duplicates within the left cell, so two
                        // notes with equal volume on one key and tick collapse to one node. With no
                        // comparer, nodes match by volume.
                        var except = left[row, col].Except(other[row, col], comparer);
                        NodeCollection list = [];
                        foreach (Node node in except)
                        {
                            list.Add(node);
                        }
                        result[row, col] = list;
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                return new NodeMatrix()
                {
                    Elements = result
                };
            }


            /// <summary>
            /// Keeps the nodes of this matrix whose cell also holds a right-hand node with the same
            /// part and start tick, using Comparator. Intersect yields elements of the left
            /// sequence, so the kept nodes carry this matrix's volume. As in Except, cells are
            /// compared over the wider width and null is returned on cancellation.
            /// </summary>
            public NodeMatrix? IntersectByPartAndTick(NodeMatrix right, CancellationTokenSource token)
            {
                int rows = Pitch.NumKeys;
                // Width rule as in Except: the wider of the two inputs, with missing columns
                // treated as empty.
                int cols = Math.Max(this.Elements.GetLength(1), right.Elements.GetLength(1));

                NodeCollection[,] left = new NodeCollection[rows, cols];
                NodeCollection[,] other = new NodeCollection[rows, cols];

                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < cols; col++)
                    {
                        left[row, col] = [];
                        other[row, col] = [];
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < this.Elements.GetLength(1); col++)
                    {
                        NodeCollection list = [];
                        foreach (Node node in this.Elements[row, col])
                        {
                            list.Add(node);
                        }
                        left[row, col] = list;
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < right.Elements.GetLength(1); col++)
                    {
                        NodeCollection list = [];
                        foreach (Node node in right.Elements[row, col])
                        {
                            list.Add(node);
                        }
                        other[row, col] = list;
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                NodeCollection[,] result = new NodeCollection[rows, cols];

                Parallel.For(0, rows, row =>
                {
                    for (int col = 0; col < cols; col++)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        // Intersect returns each match once under the comparer, so two left nodes
                        // with the same part and start tick in one cell reduce to one.
                        var intersect = left[row, col].Intersect(other[row, col], new Comparator());
                        NodeCollection list = [];
                        foreach (Node node in intersect)
                        {
                            list.Add(node);
                        }
                        result[row, col] = list;
                    }
                });

                if (token.IsCancellationRequested)
                {
                    return null;
                }

                return new NodeMatrix()
                {
                    Elements = result
                };
            }

            /// <summary>
            /// Matches nodes by part and start tick and ignores volume; this is how a note whose
            /// volume changed is paired with its old version.
            /// </summary>
            public class Comparator : IEqualityComparer<Node>
            {
                public bool Equals(Node? x, Node? y)
                {
                    return x.Part == y.Part && x.Tick == y.Tick;
                }

                public int GetHashCode(Node obj)
                {
                    // XOR of the two hashes. Different pairs can collide (part 1 tick 1 and part 2
                    // tick 2 both give 0), which only costs lookup speed, because Equals decides
                    // the match.
                    return obj.Part.GetHashCode() ^ obj.Tick.GetHashCode();
                }
            }
        }

        /// <summary>
        /// One row of the difference list. Tick sorts the list and drives the cursor and the
        /// scrolling; Bar and Detail are the shown text.
        /// </summary>
        private class Difference
        {
            public int Bar { get; set; }

            public int Tick { get; set; }

            public string Detail { get; set; }
        }

        /// <summary>
        /// Pixel rectangle on the score canvas, mapped to the difference it selects when clicked.
        /// </summary>
        private class Hit
        {
            public Rect Region;

            public Difference Difference;
        }

        /// <summary>
        /// Releases the GDI bitmap handle that Bitmap.GetHbitmap creates in RenderScoreAsync.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        public DiffToolWindow()
        {
            InitializeComponent();
            // Sized at 70% of the main window in each direction.
            this.Width = MainWindow.Instance.Width * .7;
            this.Height = MainWindow.Instance.Height * .7;

            var dialog = new System.Windows.Forms.OpenFileDialog()
            {
                Title = Solrivik.Resources.Get("DiffToolDescription"),
                Filter = Solrivik.Resources.Get("ReadableFormats"),
                Multiselect = false,
            };

            // Cancelling the picker ends the window before any comparison work is scheduled.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                IsCanceled = true;
                this.Close();
                return;
            }

            Score old = new Score();

            try
            {
                // The format is chosen by extension, ignoring case; any file that is not .wdf or
                // .mmi is read as text.
                if (dialog.FileName.ToLower().EndsWith(".wdf"))
                {
                    old = WdfFile.Load(dialog.FileName).Score;
                }
                else if (dialog.FileName.ToLower().EndsWith(".mmi"))
                {
                    old = MmiFile.Load(dialog.FileName).Score;
                }
                else
                {
                    old = TxtFile.Load(dialog.FileName).Score;
                }
            }
            catch (Exception ex)
            {
                // Any load error is shown to the user and closes the window, with IsCanceled set.
                System.Windows.MessageBox.Show(this, ex.Message, Solrivik.Resources.Get("Error"),
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                IsCanceled = true;
                this.Close();
                return;
            }

            // Filled only on the UI thread after extraction; the click handler reads it, and an
            // empty list simply means clicks select nothing.
            List<Hit> hits = [];
            // One token is shared by all background steps; the Closing handler cancels it.
            var token = new CancellationTokenSource();

            this.Loaded += async (s, e) =>
            {
                progress.Visibility = Visibility.Visible;
                progress.Minimum = 0;
                // Progress runs from 0 to 8, one step per stage below; the last step is the
                // extraction pass.
                progress.Maximum = 8;

                NodeMatrix? add = null;
                NodeMatrix? remove = null;
                NodeMatrix? modify = null;

                // A snapshot of the editor's score, so the worker thread reads stable data. The
                // note lookups in ExtractModifications and the drawing still read the editor's
                // live score.
                Score score = MainWindow.Model.Editor.Score.Clone();
                await Task.Run(() =>
                {
                    // The worker thread runs off the UI thread, so progress updates go through the
                    // Dispatcher.
                    this.Dispatcher.Invoke(() => progress.Value = 1);
                    NodeMatrix? matrix = NodeMatrix.From(score, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    this.Dispatcher.Invoke(() => progress.Value = 2);
                    NodeMatrix? oldMatrix = NodeMatrix.From(old, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    this.Dispatcher.Invoke(() => progress.Value = 3);
                    // Cells where the current score has a note with no equal-volume old note on
                    // the same key and tick.
                    add = matrix.Except(oldMatrix, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    this.Dispatcher.Invoke(() => progress.Value = 4);
                    // The reverse: cells where the old score had a note with no equal-volume
                    // current note.
                    remove = oldMatrix.Except(matrix, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    this.Dispatcher.Invoke(() => progress.Value = 5);
                    // An added and a removed node with the same part and start tick in one cell is
                    // a volume change rather than a real add or remove. modify keeps the current
                    // score's version of the note.
                    modify = add.IntersectByPartAndTick(remove, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    this.Dispatcher.Invoke(() => progress.Value = 6);
                    // Default comparer (volume): modify's nodes come from add, so they match their
                    // own volume and drop out, leaving only notes that are new.
                    add = add.Except(modify, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    this.Dispatcher.Invoke(() => progress.Value = 7);
                    // remove holds nodes from the old score, while modify holds the current
                    // score's nodes with a different volume, so they are matched by part and start
                    // tick, as modify was found.
                    remove = remove.Except(modify, token, new NodeMatrix.Comparator());
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                });

                // A cancel anywhere in the pipeline ends here before any null matrix is used.
                if (token.IsCancellationRequested)
                {
                    IsCanceled = true;
                    this.Close();
                    return;
                }

                // The score image is drawn first, then the bar, comment and tempo strips and the
                // cursor at tick 0, all before the difference list is built.
                await RenderScoreAsync(add, remove, modify);
                RenderBarNumbers();
                RenderComments();
                RenderTempos();
                RenderCursor(0);

                // The strips are given the score canvas width, so the synced horizontal scroll
                // ranges line up.
                canvasCommentCurrent.Width = canvasScoreCurrent.Width;
                canvasTempoCurrent.Width = canvasScoreCurrent.Width;

                List<Difference>? differences = null;
                // The hits are gathered apart and added on the UI thread, where clicks read them.
                List<Hit> extracted = [];

                await Task.Run(() =>
                {
                    this.Dispatcher.Invoke(() => progress.Value = 8);
                    // Each extractor returns null on cancellation; a null modification list is
                    // caught by the token check right after it.
                    differences = ExtractModifications(modify, old, extracted, token);
                    if (token.IsCancellationRequested)
                    {
                        IsCanceled = true;
                        return;
                    }
                    var beatDiffs = ExtractBeatDiffs(old, score, token);
                    // A null from a later extractor only means cancellation, which the check after
                    // this task handles; the null is skipped here.
                    if (beatDiffs != null)
                    {
                        differences.AddRange(beatDiffs);
                    }
                    var tempoDiffs = ExtractTempoDiffs(old, score, token);
                    if (tempoDiffs != null)
                    {
                        differences.AddRange(tempoDiffs);
                    }
                    var commentDiffs = ExtractCommentDiffs(old, score, token);
                    if (commentDiffs != null)
                    {
                        differences.AddRange(commentDiffs);
                    }
                });
                if (token.IsCancellationRequested)
                {
                    IsCanceled = true;
                    this.Close();
                    return;
                }

                // Added on the UI thread after the worker finishes, so the click handler never
                // sees the list while it is changing.
                hits.AddRange(extracted);
                // Entries past the end of the current score are hidden; for example, a tempo the
                // old score had beyond the current last tick does not appear. OrderBy is stable,
                // so entries at the same tick keep their collection order: volume, beat, tempo,
                // then comment.
                this.listView.ItemsSource = differences.Where(d => d.Tick <= BucketModel.CountTotalTicks(score.Parts.First())).OrderBy(d => d.Tick);
                progress.Visibility = Visibility.Collapsed;
            };

            this.canvasScoreCurrent.MouseLeftButtonDown += (s, e) =>
            {
                System.Windows.Point pos = e.GetPosition(this.canvasScoreCurrent);
                // The first region containing the point wins when regions overlap.
                Hit? hit = hits.FirstOrDefault(h => h.Region.Contains(pos));
                if (hit != null)
                {
                    // Setting SelectedItem fires SelectionChanged, which scrolls to centre the
                    // tick. Reapplying the saved offset keeps the view where the user clicked.
                    double scrollOffset = this.scrollScoreCurrent.HorizontalOffset;
                    this.listView.SelectedItem = hit.Difference;
                    this.scrollScoreCurrent.ScrollToHorizontalOffset(scrollOffset);
                }
            };
            
            this.listView.SelectionChanged += (s, e) =>
            {
                if (this.listView.SelectedItem is not Difference diff)
                {
                    return;
                }
                RenderCursor(diff.Tick);
                // Centres the selected tick in the viewport. For example, tick 4000 is x = 680,
                // and with a 400-pixel viewport the offset becomes 480.
                double offset = diff.Tick * SCROLLVIEWER_SCALE - scrollScoreCurrent.ViewportWidth / 2;
                this.scrollScoreCurrent.ScrollToHorizontalOffset(offset);
            };

            this.Closing += (s, e) =>
            {
                // Signals the background stages to stop; each stage returns at its next check.
                token.Cancel();
            };

            this.scrollScoreCurrent.ScrollChanged += (s, e) =>
            {
                // The bar-number, comment and tempo strips follow the score's horizontal scroll.
                scrollBarNumber.ScrollToHorizontalOffset(e.HorizontalOffset);
                scrollCommentCurrent.ScrollToHorizontalOffset(e.HorizontalOffset);
                scrollTempoCurrent.ScrollToHorizontalOffset(e.HorizontalOffset);
            };
        }

        /// <summary>
        /// Turns each horizontal run of non-empty cells in the modify matrix into one volume-change
        /// entry and one clickable region, adding regions to hits as it goes. Returns null on
        /// cancellation.
        /// </summary>
        private static List<Difference>? ExtractModifications(NodeMatrix modify, Score old, List<Hit> hits, CancellationTokenSource token)
        {
            List<Difference> differences = [];
            for (int row = 0; row < modify.Elements.GetLength(0); row++)
            {
                for (int col = 0; col < modify.Elements.GetLength(1); col++)
                {
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                    if (modify.Elements[row, col].Count == 0)
                    {
                        continue;
                    }

                    int width = 0;

                    // Counts consecutive non-empty cells from col on the same key. Adjacent
                    // changed notes on one key therefore merge into one entry, keyed by the first
                    // cell's node.
                    for (int i = col; i < modify.Elements.GetLength(1); i++)
                    {
                        if (modify.Elements[row, i].Count == 0)
                        {
                            break;
                        }

                        width++;
                    }

                    int part = modify.Elements[row, col].First().Part;
                    int tick = modify.Elements[row, col].First().Tick;

                    // The note is looked up in both scores by the node's start tick, so the detail
                    // text reads old volume -> current volume for the same part.
                    int oldNoteIndex = BucketModel.TickToNoteIndex(tick, old.Parts[part]);
                    int nowNoteIndex = BucketModel.TickToNoteIndex(tick, MainWindow.Model.Editor.Score.Parts[part]);
                    Note oldNote = old.Parts[part].Notes[oldNoteIndex];
                    Note nowNote = MainWindow.Model.Editor.Score.Parts[part].Notes[nowNoteIndex];
                    // Bar and Tick use the column where the run starts, while the hit region below
                    // is placed at the node's start tick.
                    Difference diff = new Difference()
                    {
                        Bar = BucketModel.TickToBar(col, MainWindow.Model.Editor.Score),
                        Tick = col,
                        Detail = $"{Solrivik.Resources.Get("Volume")} {oldNote.Volume} -> {nowNote.Volume}",
                    };
                    // x is the start tick times the scale, y is the current note's key row, and
                    // the width covers the run; for example, a run of 4 cells is 0.68 pixels wide.
                    Rect region = new Rect(tick * SCROLLVIEWER_SCALE, KeyToY(nowNote.Key, RECT_HEIGHT), width * SCROLLVIEWER_SCALE, RECT_HEIGHT);
                    hits.Add(new()
                    {
                        Difference = diff,
                        Region = region,
                    });
                    differences.Add(diff);

                    // Jumps to the run's last cell so the loop's increment moves past it. A run
                    // covering columns 10 to 13 sets col to 13, and scanning resumes at 14.
                    col += width - 1;
                }
            }
            return differences;
        }

        /// <summary>
        /// Compares the beat maps by tick. Ticks in both with unequal beats become change entries,
        /// ticks only in current become additions, and ticks only in old become removals. Returns
        /// null on cancellation.
        /// </summary>
        private static List<Difference>? ExtractBeatDiffs(Score old, Score current, CancellationTokenSource token)
        {
            // Works on a clone so that removing matched keys does not change the caller's old
            // score.
            old = old.Clone();
            List<Difference> differences = [];
            foreach (KeyValuePair<int, Beat> pair in current.Beats)
            {
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                if (old.Beats.ContainsKey(pair.Key))
                {
                    if (!old.Beats[pair.Key].Equals(pair.Value))
                    {
                        differences.Add(new()
                        {
                            Tick = pair.Key,
                            Bar = BucketModel.TickToBar(pair.Key, current),
                            Detail = $"{Solrivik.Resources.Get("Beat")} {(int)old.Beats[pair.Key].Numerator}/{(int)old.Beats[pair.Key].Denominator} -> {(int)current.Beats[pair.Key].Numerator}/{(int)current.Beats[pair.Key].Denominator}",
                        });
                    }
                    // Matched ticks are removed, so after this loop old holds only the beats that
                    // the current score dropped.
                    old.Beats.Remove(pair.Key);
                    continue;
                }
                differences.Add(new()
                {
                    Tick = pair.Key,
                    Bar = BucketModel.TickToBar(pair.Key, current),
                    Detail = $"{Solrivik.Resources.Get("AddedBeatDetail")}",
                });
            }
            // Leftover old entries are removals; their bar number is still computed against the
            // current score.
            foreach (KeyValuePair<int, Beat> pair in old.Beats)
            {
                differences.Add(new()
                {
                    Tick = pair.Key,
                    Bar = BucketModel.TickToBar(pair.Key, current),
                    Detail = $"{Solrivik.Resources.Get("RemovedBeatDetail")}",
                });
            }
            return differences;
        }

        /// <summary>
        /// Same three-way comparison as ExtractBeatDiffs, applied to the tempo values by tick.
        /// </summary>
        private static List<Difference>? ExtractTempoDiffs(Score old, Score current, CancellationTokenSource token)
        {
            // Cloned so the removals below do not change the caller's score.
            old = old.Clone();
            List<Difference> differences = [];
            foreach (KeyValuePair<int, int> pair in current.Tempos)
            {
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                if (old.Tempos.ContainsKey(pair.Key))
                {
                    if (old.Tempos[pair.Key] != pair.Value)
                    {
                        differences.Add(new()
                        {
                            Tick = pair.Key,
                            Bar = BucketModel.TickToBar(pair.Key, current),
                            Detail = $"{Solrivik.Resources.Get("Tempo")} {old.Tempos[pair.Key]} -> {current.Tempos[pair.Key]}",
                        });
                    }
                    // Removing matched ticks leaves only the tempos missing from the current
                    // score.
                    old.Tempos.Remove(pair.Key);
                    continue;
                }
                differences.Add(new()
                {
                    Tick = pair.Key,
                    Bar = BucketModel.TickToBar(pair.Key, current),
                    Detail = $"{Solrivik.Resources.Get("AddedTempoDetail")}",
                });
            }
            foreach (KeyValuePair<int, int> pair in old.Tempos)
            {
                differences.Add(new()
                {
                    Tick = pair.Key,
                    Bar = BucketModel.TickToBar(pair.Key, current),
                    Detail = $"{Solrivik.Resources.Get("RemovedTempoDetail")}",
                });
            }
            return differences;
        }

        /// <summary>
        /// Same three-way comparison for comments by tick, with text compared using string Equals.
        /// </summary>
        private static List<Difference>? ExtractCommentDiffs(Score old, Score current, CancellationTokenSource token)
        {
            // Cloned so removing matched keys leaves the caller's score unchanged.
            old = old.Clone();
            List<Difference> differences = [];
            foreach (KeyValuePair<int, string?> pair in current.Comments)
            {
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                if (old.Comments.ContainsKey(pair.Key))
                {
                    if (!old.Comments[pair.Key].Equals(pair.Value))
                    {
                        differences.Add(new()
                        {
                            Tick = pair.Key,
                            Bar = BucketModel.TickToBar(pair.Key, current),
                            Detail = $"{Solrivik.Resources.Get("Comment")} {old.Comments[pair.Key]} -> {current.Comments[pair.Key]}",
                        });
                    }
                    // What remains in old after this loop are the comments the current score no
                    // longer has.
                    old.Comments.Remove(pair.Key);
                    continue;
                }
                differences.Add(new()
                {
                    Tick = pair.Key,
                    Bar = BucketModel.TickToBar(pair.Key, current),
                    Detail = $"{Solrivik.Resources.Get("AddedCommentDetail")}",
                });
            }
            foreach (KeyValuePair<int, string?> pair in old.Comments)
            {
                differences.Add(new()
                {
                    Tick = pair.Key,
                    Bar = BucketModel.TickToBar(pair.Key, current),
                    Detail = $"{Solrivik.Resources.Get("RemovedCommentDetail")}",
                });
            }
            return differences;
        }

        /// <summary>
        /// Draws the background, the current notes and the difference overlays into a GDI+ bitmap
        /// on a worker thread, then shows it on the image and sizes the canvas to match. The width
        /// comes from the first part's total ticks times the scale; for example, 19200 ticks gives
        /// 3264 pixels.
        /// </summary>
        private async Task RenderScoreAsync(NodeMatrix add, NodeMatrix remove, NodeMatrix modify)
        {
            float width = SCROLLVIEWER_SCALE * BucketModel.CountTotalTicks(MainWindow.Model.Editor.Score.Parts.First());
            float height = RECT_HEIGHT * Pitch.NumKeys;

            using (Bitmap bitmap = await Task.Run(() =>
            {
                Bitmap bitmap = new Bitmap((int)width, (int)height);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    RenderBackground(MainWindow.Model.Editor.Score, SCROLLVIEWER_SCALE, RECT_HEIGHT, g);
                    RenderNotes(MainWindow.Model.Editor.Score, SCROLLVIEWER_SCALE, RECT_HEIGHT, g);
                    RenderDifferences(add, remove, modify, SCROLLVIEWER_SCALE, RECT_HEIGHT, g);
                }
                return bitmap;
            }))
            {
                // GetHbitmap creates a separate GDI handle that the Bitmap's Dispose does not
                // release; the finally block frees it even if the conversion throws.
                nint hBitmap = bitmap.GetHbitmap();
                try
                {
                    imageScoreCurrent.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        System.Windows.Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions()
                    );

                    this.canvasScoreCurrent.Width = width;
                    this.canvasScoreCurrent.Height = height;
                }
                finally { _ = DeleteObject(hBitmap); }
            }
        }

        private static void RenderNotes(Score score, float pixsTick, float pixsNoteHeight, Graphics g)
        {
            for (int p = 0; p < score.Parts.Count; p++)
            {
                RenderPart(score.Parts[p], pixsTick, pixsNoteHeight, g);
            }
        }

        private static void RenderPart(Part part, float pixsTick, float pixsNoteHeight, Graphics g)
        {
            // One brush is used for the whole part: a vertical gradient of the part's colour
            // dimmed to a tenth and a thirtieth at alpha 90, repeating every row height.
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 1, (int)pixsNoteHeight),
                                                                Color.FromArgb(90, part.Color.R / 10, part.Color.G / 10, part.Color.B / 10),
                                                                Color.FromArgb(90, part.Color.R / 30, part.Color.G / 30, part.Color.B / 30),
                                                                System.Drawing.Drawing2D.LinearGradientMode.Vertical);

            int index = 0;
            int tick = 0;

            // Ticks accumulate across the notes and rests, as in NodeMatrix.From, so drawn notes
            // line up with the matrix columns.
            for (; index < part.Notes.Count; index++)
            {
                if (!part.Notes[index].IsRest)
                {
                    float x = tick * pixsTick;
                    float y = KeyToY(part.Notes[index].Key, pixsNoteHeight);
                    float width = part.Notes[index].Length * pixsTick;
                    float space = 2;
                    // Each note is a capsule: a left half-ellipse 4 pixels wide, a rectangle
                    // between, and a right half-ellipse, with the caps inset 2 pixels from each
                    // end.
                    g.FillPie(brush, x, y, space * 2, pixsNoteHeight, 90, 180);
                    g.FillRectangle(brush, x + space, y, width - 2 * space, pixsNoteHeight);
                    g.FillPie(brush, x + width - 2 * space, y, space * 2, pixsNoteHeight, 270, 180);
                }
                tick += part.Notes[index].Length;
            }
        }

        private static void RenderDifferences(NodeMatrix add, NodeMatrix remove, NodeMatrix modify, float pixsTick, float pixsNoteHeight, Graphics g)
        {
            // The gradients run down from y = 0 to the lowest key's row top. Colours are red for
            // added, blue for removed and green for changed, at alpha 200 over the dimmed notes.
            using var addBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 1, (int)KeyToY(0, pixsNoteHeight)),
                                                                Color.FromArgb(200, 255, 10, 10), Color.FromArgb(200, 85, 3, 3),
                                                                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            using var removeBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 1, (int)KeyToY(0, pixsNoteHeight)),
                                                                Color.FromArgb(200, 10, 10, 255), Color.FromArgb(200, 3, 3, 85),
                                                                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            using var modifyBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 1, (int)KeyToY(0, pixsNoteHeight)),
                                                                Color.FromArgb(200, 10, 255, 10), Color.FromArgb(200, 3, 85, 3),
                                                                System.Drawing.Drawing2D.LinearGradientMode.Vertical);

            // The order sets the stacking: where overlays overlap, changed cells are painted over
            // added ones, and added over removed.
            RenderMatrix(remove, removeBrush, pixsTick, pixsNoteHeight, g);
            RenderMatrix(add, addBrush, pixsTick, pixsNoteHeight, g);
            RenderMatrix(modify, modifyBrush, pixsTick, pixsNoteHeight, g);
        }

        /// <summary>
        /// Draws each horizontal run of non-empty cells in a key row as one capsule. Adjacent notes
        /// on the same key therefore merge into a single shape.
        /// </summary>
        private static void RenderMatrix(NodeMatrix m, System.Drawing.Drawing2D.LinearGradientBrush brush, float pixsTick, float pixsNoteHeight, Graphics g)
        {
            for (int row = 0; row < m.Elements.GetLength(0); row++)
            {
                for (int col = 0; col < m.Elements.GetLength(1); col++)
                {
                    if (m.Elements[row, col].Count == 0)
                    {
                        continue;
                    }

                    int length = 0;

                    for (int i = col; i < m.Elements.GetLength(1); i++)
                    {
                        if (m.Elements[row, i].Count == 0)
                        {
                            break;
                        }

                        length++;
                    }

                    float x = col * pixsTick;
                    float y = KeyToY(row, pixsNoteHeight);
                    float width = length * pixsTick;
                    float space = 2;
                    g.FillPie(brush, x, y, space * 2, pixsNoteHeight, 90, 180);
                    g.FillRectangle(brush, x + space, y, width - 2 * space, pixsNoteHeight);
                    g.FillPie(brush, x + width - 2 * space, y, space * 2, pixsNoteHeight, 270, 180);
                    // Skips to the run's last cell; the loop's increment then moves past the run,
                    // as in ExtractModifications.
                    col += length - 1;
                }
            }
        }

        /// <summary>
        /// Builds one grid column per bar, numbered from 0, each as wide as its bar in pixels, so
        /// the numbers line up with the score's bar lines.
        /// </summary>
        private void RenderBarNumbers()
        {
            this.gridBarNumber.Children.Clear();
            this.gridBarNumber.ColumnDefinitions.Clear();

            int totalTicks = BucketModel.CountTotalTicks(MainWindow.Model.Editor.Score.Parts.First());
            int count = 0;
            Beat? beat = null;

            // A beat entry is looked up only at bar start ticks, and the previous beat carries on
            // otherwise. The loop relies on a beat at tick 0 to size the first bar.
            for (int tick = 0; tick < totalTicks;)
            {
                if (MainWindow.Model.Editor.Score.Beats.TryGetValue(tick, out Beat? b))
                {
                    beat = b;
                }
                float width = SCROLLVIEWER_SCALE * beat.ToBarSizeInTick();
                this.gridBarNumber.ColumnDefinitions.Add(new ColumnDefinition()
                {
                    Width = new GridLength(width),
                });
                System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock()
                {
                    Text = count.ToString(),
                    Foreground = System.Windows.Media.Brushes.WhiteSmoke,
                };
                System.Windows.Controls.Grid.SetColumn(textBlock, count);
                this.gridBarNumber.Children.Add(textBlock);
                count++;
                tick += beat.ToBarSizeInTick();
            }

            // A trailing column sized from the main window's rectKeyPadding height is added after
            // the last bar.
            this.gridBarNumber.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(MainWindow.Instance.rectKeyPadding.Height),
            });
        }

        private void RenderComments()
        {
            foreach (var commentPair in MainWindow.Model.Editor.Score.Comments)
            {
                // Each comment gets an 8-pixel-wide triangle centred on its tick (hence the minus
                // 4), with its text starting one pixel past the triangle.
                double offset = commentPair.Key * SCROLLVIEWER_SCALE - 4;
                System.Windows.Shapes.Polygon polygon = new System.Windows.Shapes.Polygon
                {
                    Stroke = System.Windows.Media.Brushes.Gray,
                    Points = {
                        new(0, 0),
                        new(8, 0),
                        new(4, 8),
                    },
                    Fill = System.Windows.Media.Brushes.SkyBlue,
                };
                Canvas.SetTop(polygon, 0);
                Canvas.SetLeft(polygon, offset);
                canvasCommentCurrent.Children.Add(polygon);

                var textBlock = new TextBlock()
                {
                    Text = commentPair.Value,
                    Foreground = System.Windows.Media.Brushes.WhiteSmoke,
                    FontSize = 8,
                };
                Canvas.SetTop(textBlock, 0);
                Canvas.SetLeft(textBlock, offset + 8 + 1);
                canvasCommentCurrent.Children.Add(textBlock);
            }
        }

        private void RenderTempos()
        {
            foreach (var tempoPair in MainWindow.Model.Editor.Score.Tempos)
            {
                // Each tempo entry becomes an EditorTempo control placed at its tick, shifted 4
                // pixels left like the comment markers.
                EditorTempo tempo = new EditorTempo
                {
                    Tempo = tempoPair.Value,
                    Tick = tempoPair.Key
                };
                Canvas.SetTop(tempo, 0);
                Canvas.SetLeft(tempo, tempoPair.Key * SCROLLVIEWER_SCALE - 4);
                canvasTempoCurrent.Children.Add(tempo);
            }
        }

        private void RenderCursor(int position)
        {
            this.lineCursorCurrent.Stroke = System.Windows.Media.Brushes.Blue;
            this.lineCursorCurrent.StrokeThickness = 1.2;
            // Half the stroke thickness is subtracted so the 1.2-pixel line is centred on the
            // tick; the line spans all key rows.
            double offset = position * SCROLLVIEWER_SCALE - this.lineCursorCurrent.StrokeThickness / 2;
            this.lineCursorCurrent.X1 = offset;
            this.lineCursorCurrent.Y1 = 0;
            this.lineCursorCurrent.X2 = offset;
            this.lineCursorCurrent.Y2 = RECT_HEIGHT * Pitch.NumKeys;
        }

        /// <summary>
        /// Paints the piano-roll grid: shaded key rows, thin row lines, darker octave lines, grey
        /// beat lines and black bar lines. The length is the summed note lengths of the first part.
        /// </summary>
        private static void RenderBackground(Score score, float pixsTick, float pixsNoteHeight, Graphics g)
        {
            int ticks = score.Parts.First().Notes.Sum(n => n.Length);
            float width = pixsTick * ticks;
            float height = Pitch.NumKeys * pixsNoteHeight;

            for (int key = 0; key < Pitch.NumKeys; key++)
            {
                // Rows where Pitch.IsSharp is true are shaded light grey and the others
                // whitesmoke.
                Brush brush = Pitch.IsSharp(key) ? Brushes.LightGray : Brushes.WhiteSmoke;
                g.FillRectangle(brush, 0, KeyToY(key, pixsNoteHeight), width, pixsNoteHeight);
            }
            for (int row = 0; row < Pitch.NumKeys; row++)
            {
                // The half-pixel offset puts each one-pixel line on a pixel row instead of
                // blurring it across two.
                float y = (KeyToY(row, pixsNoteHeight) - 0.5f);
                g.DrawLine(Pens.Gray, 0, y, width, y);
            }
            // Nine black lines are drawn, each at the bottom edge of every NumKeysInOctave-th key
            // row, starting from key 0.
            for (int row = 0; row < 9; row++)
            {
                float y = (KeyToY(row * Pitch.NumKeysInOctave, pixsNoteHeight) + pixsNoteHeight - 0.5f);
                g.DrawLine(Pens.Black, 0, y, width, y);
            }

            Beat? beat = null;
            for (int tick = 0; tick < ticks;)
            {
                if (score.Beats.TryGetValue(tick, out Beat? b))
                {
                    beat = b;
                }
                // Splits each bar into Numerator equal beats. For example, if a bar is 1920 ticks
                // with numerator 4, lines fall at its start plus 0, 480, 960 and 1440 ticks.
                int fraction = beat.ToBarSizeInTick() / (int)beat.Numerator;
                for (int partition = 0; partition < (int)beat.Numerator; partition++)
                {
                    float x = (tick + fraction * partition) * pixsTick - 0.5f;
                    g.DrawLine(Pens.Gray, x, 0, x, height);
                }
                tick += beat.ToBarSizeInTick();
            }
            // Bar lines are drawn in a second pass so the black bar starts sit on top of the grey
            // beat lines.
            for (int tick = 0; tick < ticks;)
            {
                if (score.Beats.TryGetValue(tick, out Beat? b))
                {
                    beat = b;
                }
                float x = tick * pixsTick - 0.5f;
                g.DrawLine(Pens.Black, x, 0, x, height);
                tick += beat.ToBarSizeInTick();
            }
        }

        /// <summary>
        /// Key 0 is the bottom row and higher keys go up: y equals (NumKeys - key - 1) times the
        /// row height, so key NumKeys - 1 maps to y = 0.
        /// </summary>
        private static float KeyToY(int key, float pixsNoteHeight)
        {
            return (Pitch.NumKeys - key) * pixsNoteHeight - pixsNoteHeight;
        }
    }
}
