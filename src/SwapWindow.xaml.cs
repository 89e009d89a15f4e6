/*
 * Swaps the selected notes of every other part with whatever a chosen target part holds at the
 * same positions. The combo lists the parts that have no selected notes. On OK, the target's
 * position array collects the swaps from each part in turn.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Markup;

namespace Solrivik
{
    public partial class SwapWindow : Window
    {
        public SwapWindow()
        {
            this.InitializeComponent();

            foreach (var part in MainWindow.Model.Editor.Score.Parts.Where(p => !p.Notes.Any(n => n.Selected)))
            {
                var ellipse = new Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Fill = GradationBrush.From(part.Color),
                    Margin = new Thickness(0, 0, 5, 0),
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
                    Tag = part,
                };
                combo.Items.Add(sp);
            }
            // Preselects the first part so that OK works without a choice. With no candidates,
            // SelectedIndex stays -1 and OK only closes the window.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;

            buttonOk.Click += (s, e) =>
            {
                if (combo.SelectedIndex >= 0)
                {
                    var targetPart = (combo.SelectedItem as StackPanel).Tag as Part;
                    var data = BucketModel.PartToBucket(targetPart.Notes);

                    foreach (var part in MainWindow.Model.Editor.Score.Parts)
                    {
                        if (part != targetPart)
                        {
                            var tmpData = BucketModel.PartToBucket(part.Notes);
                            for (var i = 0; i < tmpData.Count; i++)
                            {
                                // The selected note moves into the target array, and the target's
                                // old content at that position, possibly null, moves back into
                                // this part.
                                if (tmpData[i] != null && tmpData[i].Selected)
                                {
                                    var swapped = data[i];
                                    data[i] = tmpData[i];
                                    tmpData[i] = swapped;
                                }
                            }
                            part.Notes = BucketModel.BucketToPart(tmpData);
                        }
                    }
                    // Written last, because data gathers the swaps from every other part before it
                    // is stored.
                    targetPart.Notes = BucketModel.BucketToPart(data);
                }
                this.Close();
            };
            buttonCancel.Click += (s, e) =>
            {
                this.Close();
            };
        }
    }
}
