using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;

namespace Solrivik
{
    public class TempoInputWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        private readonly int tick;
        public NumericUpDown spin;
        internal RoundButton buttonOK;
        internal RoundButton buttonCancel;
        private bool _contentLoaded;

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

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.8.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Solrivik;V2.0.0;component/tempoinputwindow.xaml", System.UriKind.Relative);

#line 1 "..\..\..\UI\TempoInputWindow.xaml"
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
