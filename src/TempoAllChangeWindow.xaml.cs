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
    public class TempoAllChangeWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        public NumericUpDown spin;
        internal RoundButton buttonOK;
        internal RoundButton buttonCancel;
        private bool _contentLoaded;

        public TempoAllChangeWindow()
        {
            this.InitializeComponent();
            spin.Maximum = 255 - MainWindow.Model.Editor.Score.Tempos.Values.Max();
            spin.Minimum = 32 - MainWindow.Model.Editor.Score.Tempos.Values.Min();
        }

        private void OKClicked(object sender, RoutedEventArgs e)
        {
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

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.8.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Solrivik;V2.0.0;component/tempoallchangewindow.xaml", System.UriKind.Relative);

#line 1 "..\..\..\UI\TempoAllChangeWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
#line hidden
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.8.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.8.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.spin = ((System.Windows.Forms.NumericUpDown)(target));
                    return;
                case 2:
                    this.buttonOK = ((RoundButton)(target));
                    return;
                case 3:
                    this.buttonCancel = ((RoundButton)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
