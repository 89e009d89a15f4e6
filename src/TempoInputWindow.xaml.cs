/*
 * Edits the tempo stored at one tick through a spin box and writes it back only on OK.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;

namespace Solrivik
{
    public partial class TempoInputWindow : System.Windows.Window
    {
        private readonly int tick;

        /// <summary>
        /// Reads the current tempo at tick, so an entry must already exist at that key.
        /// </summary>
        public TempoInputWindow(int tick)
        {
            this.InitializeComponent();
            this.tick = tick;
            spin.Value = MainWindow.Model.Editor.Score.Tempos[tick];
        }

        private void OKClicked(object sender, RoutedEventArgs e)
        {
            MainWindow.Model.Editor.Score.Tempos[tick] = (int)spin.Value;
            Close();
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
