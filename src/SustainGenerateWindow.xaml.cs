/*
 * Spreads the selected notes of one part in turn over that part and a chosen set of other parts,
 * then stretches every selected note forward over the empty positions after it. A spin box sets
 * how many destination combo boxes exist, and each combo offers parts that have no selected notes.
 * OK reads the combos, works on position-indexed note arrays from BucketModel, writes every
 * touched part back and closes the window.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Markup;

namespace Solrivik
{
    public partial class SustainGenerateWindow : Window
    {
        public SustainGenerateWindow()
        {
            this.InitializeComponent();
            Init();

            // Keeps the number of combos equal to the spin value. Surplus combos are removed from
            // the end. New combos are appended, each preselecting the first part not yet chosen,
            // until the count matches or candidates run out. Each new combo lists only the
            // candidates left when it is made, so later combos offer fewer parts.
            spin.ValueChanged += (s, e) =>
            {
                while (panel.Children.Count > spin.Value) panel.Children.RemoveAt(panel.Children.Count - 1);
                var candidateParts = new List<Part>();
                foreach (var part in MainWindow.Model.Editor.Score.Parts) if (!part.Notes.Any(n => n.Selected)) candidateParts.Add(part);
                // Parts already chosen in the remaining combos are not offered again.
                foreach (ComboBox combo in panel.Children) candidateParts.Remove((combo.SelectedItem as StackPanel).Tag as Part);
                while (spin.Value > panel.Children.Count && candidateParts.Count > 0)
                {
                    panel.Children.Add(PartToCombo(candidateParts, candidateParts.First()));
                    candidateParts.RemoveAt(0);
                }
            };
            buttonOk.Click += (s, e) =>
            {
                var destPartList = new List<Part>();
                foreach (ComboBox combo in panel.Children)
                {
                    var mayDestPart = (combo.SelectedItem as StackPanel).Tag as Part;
                    // Several combos may name the same part, but it is kept once, so only the
                    // number of distinct parts sets how many buckets share the notes.
                    if (!destPartList.Any(p => p == mayDestPart)) destPartList.Add(mayDestPart);
                }

                // The first part holding a selected note becomes bucket 0; First throws if no part
                // has one.
                var originalPart = MainWindow.Model.Editor.Score.Parts.First(p => p.Notes.Any(n => n.Selected));
                //原本パートをdestに含める
                destPartList.Insert(0, originalPart);

                //データ配列化
                var buckets = new List<List<Note>>();
                foreach (var dest in destPartList) buckets.Add(BucketModel.PartToBucket(dest.Notes));

                var index = 0;
                var original = buckets.First();

                // n jumps past the end of the note that starts at n. Selected notes go to the
                // buckets in turn: with two distinct destinations, the first, second, third and
                // fourth selected notes land in the source, destination 1, destination 2 and the
                // source again.
                for (var n = 0; n < original.Count; n = BucketModel.GetNoteEndPosition(original, n) + 1)
                {
                    if (original[n] != null && original[n].Selected)
                    {
                        //配置
                        var bound = BucketModel.GetNoteEndPosition(original, n);
                        // A note landing in bucket 0 is written onto itself and kept; any other
                        // bucket takes its positions and the source positions are emptied.
                        for (var i = n; i <= bound; i++)
                        {
                            buckets[index][i] = original[i];
                            //旧位置消す
                            if (buckets[index] != original) original[i] = null;
                        }
                        //次のパートへ
                        index++;
                        if (index == buckets.Count) index = 0;
                    }
                }

                //連続性（＾ｐ＾）
                int endBound = original.Count - 1;
                // endBound ends at the last position where any bucket holds a selected note, or at
                // -1 when none does, which skips the fill below.
                while (endBound >= 0)
                {
                    //十分の加算完了したら停止
                    if (buckets.Any(b => b[endBound] != null && b[endBound].Selected)) break;
                    endBound--;
                }
                foreach (var bucket in buckets)
                {
                    for (var i = 0; i < bucket.Count && i <= endBound; i++)
                    {
                        if (bucket[i] != null && bucket[i].Selected)
                        {
                            // Because the loop moves forward, the copy at i+1 is itself seen as
                            // selected on the next step, so one note runs through a whole gap. For
                            // example, a selected note at 4..5, with 6..8 empty and 9 occupied,
                            // fills 6, 7 and 8.
                            if (i + 1 < bucket.Count && bucket[i + 1] == null && i + 1 <= endBound)
                            {
                                bucket[i + 1] = bucket[i];
                            }
                        }
                    }
                }

                //Bucketからパートに還元
                for (var i = 0; i < destPartList.Count; i++) destPartList[i].Notes = BucketModel.BucketToPart(buckets[i]);

                this.Close();
            };

            buttonCancel.Click += (s, e) =>
            {
                this.Close();
            };
        }
        /// <summary>
        /// Adds one combo preselecting the first part with no selected notes. When every part has a
        /// selection the panel stays empty, and OK then keeps all notes in the source part and only
        /// stretches them.
        /// </summary>
        private void Init()
        {
            var candidateParts = new List<Part>();
            foreach (var part in MainWindow.Model.Editor.Score.Parts) if (!part.Notes.Any(n => n.Selected)) candidateParts.Add(part);
            if (candidateParts.Count == 0)
            {
                return;
            }
            panel.Children.Add(PartToCombo(candidateParts, candidateParts.First()));
        }

        /// <summary>
        /// Each item shows a colour dot and "name / instrument" and carries its Part in Tag, which
        /// the spin and OK handlers read back. The item for selection is preselected; if none
        /// matches, nothing is selected.
        /// </summary>
        private ComboBox PartToCombo(List<Part> parts, Part selection)
        {
            var result = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5),
            };
            StackPanel sSelection = null;
            foreach (var part in parts)
            {
                var ellipse = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = GradationBrush.From(part.Color),
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var partName = new TextBlock
                {
                    Text = part.Name + " / " + part.Instrument,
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
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = part,
                };
                if (part == selection) sSelection = sp;
                result.Items.Add(sp);
            }
            result.SelectedItem = sSelection;
            return result;
        }
    }
}
