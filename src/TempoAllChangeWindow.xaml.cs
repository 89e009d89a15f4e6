/*
 * Shifts every tempo in the score by one offset chosen in a spin box.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;

namespace Solrivik
{
    public partial class TempoAllChangeWindow : System.Windows.Window
    {
        public TempoAllChangeWindow()
        {
            this.InitializeComponent();
            // The range keeps each shifted tempo within 32..255: with tempos 100 and 200, the
            // offset runs from -68 to 55. Max and Min throw when there are no tempos.
            spin.Maximum = 255 - MainWindow.Model.Editor.Score.Tempos.Values.Max();
            spin.Minimum = 32 - MainWindow.Model.Editor.Score.Tempos.Values.Min();
        }

        private void OKClicked(object sender, RoutedEventArgs e)
        {
            // The keys are copied to an array, so the dictionary is written while a separate array
            // is enumerated.
            foreach (var key in MainWindow.Model.Editor.Score.Tempos.Keys.ToArray())
            {
                MainWindow.Model.Editor.Score.Tempos[key] += (int)spin.Value;
            }
            Close();
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
