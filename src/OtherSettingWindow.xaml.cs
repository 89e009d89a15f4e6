/*
 * Dialog for the sound settings: it fills its controls from the application's current settings,
 * then records every change in a private copy. The copy replaces the application's settings only
 * when OK is clicked; Cancel or closing the window leaves the current settings unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Linq;
using Solrivik.Data;

namespace Solrivik
{
    public partial class OtherSettingWindow : Window
    {
        /// <summary>
        /// Working copy edited by the control handlers; it becomes the application's setting object
        /// on OK.
        /// </summary>
        private OtherSettingModel model;

        public OtherSettingWindow()
        {
            InitializeComponent();
            // Controls are filled before any handler is attached, so these initial assignments do
            // not write into the working copy.
            this.radioWave.IsChecked = MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave;
            this.radioMidi.IsChecked = MainWindow.Model.OtherSetting.SourceMode == SourceMode.Midi;
            this.sliderSustain.Value = MainWindow.Model.OtherSetting.Sustain;
            this.sliderBrightness.Value = MainWindow.Model.OtherSetting.Brightness;
            this.checkLowpass.IsChecked = MainWindow.Model.OtherSetting.LowpassFilterEnabled;
            // Cutoff values are cast to int for the spin controls, so 1234.7 is shown as 1234; the
            // copy keeps 1234.7 unless the spin value changes.
            this.spinLowpass.Value = (int)MainWindow.Model.OtherSetting.CutoffLowpass;
            this.checkHipass.IsChecked = MainWindow.Model.OtherSetting.HipassFilterEnabled;
            this.spinHipass.Value = (int)MainWindow.Model.OtherSetting.CutoffHipass;
            // The wave list offers every instrument name plus one extra entry for the internal
            // source, taken from the resources.
            var sources = Sound.Instruments.Select(i => i.Name).ToList();
            sources.Add(Resources.Get("SolrivikInternalSoundSource"));
            this.comboDefaultWave.ItemsSource = sources;
            this.comboDefaultWave.SelectedItem = MainWindow.Model.OtherSetting.DefaultInstrumentWave;
            this.comboDefaultMidi.ItemsSource = Data.MidiProgramTable.Contents;
            this.comboDefaultMidi.SelectedItem = MainWindow.Model.OtherSetting.DefaultInstrumentMidi;
            // The copy is taken after the controls are filled and before any handler is attached,
            // so it starts equal to the current settings.
            this.model = MainWindow.Model.OtherSetting.Clone();
            // Only Checked is handled: selecting one radio unchecks the other, and its own Checked
            // handler sets the mode.
            this.radioWave.Checked += (s, e) => { this.model.SourceMode = SourceMode.Wave; };
            this.radioMidi.Checked += (s, e) => { this.model.SourceMode = SourceMode.Midi; };
            this.sliderSustain.ValueChanged += (s, e) => { this.model.Sustain = this.sliderSustain.Value; };
            this.sliderBrightness.ValueChanged += (s, e) => { this.model.Brightness = this.sliderBrightness.Value; };
            // Checked and Unchecked share one handler that reads IsChecked, treating an
            // indeterminate state as false.
            this.checkLowpass.Checked += (s, e) => { this.model.LowpassFilterEnabled = this.checkLowpass.IsChecked ?? false; };
            this.checkLowpass.Unchecked += (s, e) => { this.model.LowpassFilterEnabled = this.checkLowpass.IsChecked ?? false; };
            this.spinLowpass.ValueChanged += (s, e) => { this.model.CutoffLowpass = (int)this.spinLowpass.Value; };
            this.checkHipass.Checked += (s, e) => { this.model.HipassFilterEnabled = this.checkHipass.IsChecked ?? false; };
            this.checkHipass.Unchecked += (s, e) => { this.model.HipassFilterEnabled = this.checkHipass.IsChecked ?? false; };
            this.spinHipass.ValueChanged += (s, e) => { this.model.CutoffHipass = (int)this.spinHipass.Value; };
            this.comboDefaultWave.SelectionChanged += (s, e) => { this.model.DefaultInstrumentWave = (string)this.comboDefaultWave.SelectedItem; };
            this.comboDefaultMidi.SelectionChanged += (s, e) => { this.model.DefaultInstrumentMidi = (string)this.comboDefaultMidi.SelectedItem; };
            // Replaces the application's setting object with the edited copy rather than copying
            // values into it.
            this.buttonOk.Click += (s, e) =>
            {
                MainWindow.Model.OtherSetting = this.model;
                this.Close();
            };
            // The working copy is discarded with the window.
            this.buttonCancel.Click += (s, e) =>
            {
                this.Close();
            };
        }
    }
}
