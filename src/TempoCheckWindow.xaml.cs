/*
 * Lists the tempo changes that fall inside a note of a chosen part rather than on a note's start,
 * each with the bar it lies in. Combo items carry the part's index. Execute checks a clone of that
 * part against every tempo key and fills the list view with bar and tick. Selecting a row raises
 * CursorMoved with that tick.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Markup;
using System.Threading.Tasks;
using System.Linq;

namespace Solrivik
{
    public partial class TempoCheckWindow : System.Windows.Window
    {
        public TempoCheckWindow()
        {
            this.InitializeComponent();
            for (var i = 0; i < MainWindow.Model.Editor.Score.Parts.Count; i++)
            {
                var ellipse = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = GradationBrush.From(MainWindow.Model.Editor.Score.Parts[i].Color),
                    Margin = new Thickness(0, 0, 5, 0),
                };
                var partName = new TextBlock
                {
                    Text = MainWindow.Model.Editor.Score.Parts[i].Name + " / " + MainWindow.Model.Editor.Score.Parts[i].Instrument,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        ellipse,
                        partName,
                    },
                    Tag = i,
                };
                combo.Items.Add(sp);
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            buttonExecute.Click += (s, e) =>
            {
                if (combo.SelectedIndex < 0) return;
                Part target = null;
                var index = (int)(combo.SelectedItem as StackPanel).Tag;
                // An index beyond the current part count leaves target null, and the list is not
                // changed.
                if(index < MainWindow.Model.Editor.Score.Parts.Count) target = MainWindow.Model.Editor.Score.Parts[index].Clone();
                if(target != null)
                {
                    var result = new List<InvalidPosition>();
                    var data = BucketModel.PartToBucket(target.Notes);
                    foreach (var key in MainWindow.Model.Editor.Score.Tempos.Keys)
                    {
                        // A key counts only when a note occupies it and that note started at an
                        // earlier position; a change on a note's first position passes.
                        if (data[key] != null && key > BucketModel.GetNoteStartPosition(data,key) && key <= BucketModel.GetNoteEndPosition(data,key))
                        {
                            Beat currentBeat = null;
                            var n = 0;
                            var bar = 0;
                            // Walks bar by bar from tick 0, taking the beat in force at each bar
                            // start. Once n reaches the key, bar - 1 is the 0-based bar holding
                            // it. With 1920-tick bars and key 2500, n goes 0, 1920, 3840, giving
                            // bar 1. A beat entry must exist at tick 0, because currentBeat is
                            // used before any other is found.
                            while (n <= data.Count)
                            {
                                if (MainWindow.Model.Editor.Score.Beats.TryGetValue(n, out var nextBeat)) currentBeat = nextBeat;
                                if (n >= key)
                                {
                                    result.Add(new InvalidPosition { Bar = bar - 1, Tick = key });
                                    break;
                                }
                                n += currentBeat.ToBarSizeInTick();
                                bar++;
                            }
                        }
                    }
                    listView.ItemsSource = result;
                }

            };
            // Awaits CursorMoved with the row's tick; nothing happens without a subscriber.
            listView.SelectionChanged += async (s, e) =>
            {
                if (listView.SelectedItem is InvalidPosition item && CursorMoved != null)
                {
                    await CursorMoved(item.Tick);
                }
            };
            buttonClose.Click += (s, e) =>
            {
                this.Close();
            };
        }
        /// <summary>
        /// Returns a Task so that the selection handler can await the subscriber.
        /// </summary>
        public event Func<int, Task> CursorMoved;

        private class InvalidPosition
        {
            public int Bar { get; set; }
            public int Tick { get; set; }
        }
    }
}
